/*
 * Checks the account dialog's refusals and hand-off, and the restart of the launcher core with a
 * waiting Discord code, calling Submit and RunCore directly instead of clicking.
 */
using System;
using System.IO;
using System.Windows.Forms;
using CydaRen;
using Xunit;

public class DiscordTests
{
    [Fact]
    public void CodeIsHandedOnOnlyWhenItCanBe()
    {
        Support.Ui(() =>
        {
            string sent = null; int calls = 0; bool open = false;
            // The send delegate counts calls, and canSend reads the local open, so setting open
            // later changes what Submit answers.
            using (var dialog = new DiscordLogin(code => { calls++; sent = code; }, () => open))
            {
                Assert.NotNull(dialog.Submit("  "));
                Assert.Contains("Ferme Skyrim", dialog.Submit("abc"));
                Assert.Equal(0, calls);
                open = true;
                Assert.Null(dialog.Submit(" abc "));
                Assert.Equal("abc", sent);
                Assert.Equal(1, calls);
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
            }
            using (var dialog = new DiscordLogin(code => { throw new InvalidOperationException(); }, () => true))
            {
                Assert.NotNull(dialog.Submit("abc"));
                // DialogResult is set only after sendRefresh returns, so the throw leaves it at
                // None.
                Assert.Equal(DialogResult.None, dialog.DialogResult);
            }
        });
    }

    [Fact]
    public void PendingAccountRestartsTheCoreWithIt()
    {
        string folder = Support.Folder(), log = Path.Combine(folder, "starts.txt");
        string core = Path.Combine(folder, "CydaRenCore.exe");
        File.WriteAllText(core, "#!/bin/sh\necho \"start $*\" >> '" + log + "'\n");
        Support.Tool("chmod", "+x " + Support.Quote(core));
        // Set before the first run, so RunCore finds it when that run ends, clears it and starts
        // the script again; echoing an empty $* gives the first line "start ".
        ArenaDiscord.PendingRefresh = "code-42";
        Program.RunCore(folder);
        Assert.Equal(new[] { "start ", "start --discord-refresh code-42" }, File.ReadAllLines(log));
        Assert.Null(ArenaDiscord.PendingRefresh);
    }
}
