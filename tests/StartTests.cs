/*
 * Checks the launcher's start-up and its helper commands under Mono. A full start copies the base
 * game files into the Arena copy, sets aside a plugin the player added, writes profile files under
 * a redirected HOME and launches the core. The other tests cover restoring set-aside plugins, the
 * Discord preview image and the atomic config writer. They also cover the copy step's refusals
 * while the game runs or when an unmarked folder already has the copy's name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

public class StartTests
{
    /// <summary>Ids of the processes whose command line names the file.</summary>
    static int[] Running(string file)
    {
        var ids = new List<int>();
        foreach (string proc in Directory.GetDirectories("/proc"))
        {
            int id;
            // Only numeric entries of /proc are processes. A process can end or become unreadable
            // between listing and reading, so a failed read just skips that id.
            if (!int.TryParse(Path.GetFileName(proc), out id)) continue;
            // cmdline separates arguments with NUL characters, so a substring check still finds
            // the full file path.
            try { if (File.ReadAllText(Path.Combine(proc, "cmdline")).Contains(file)) ids.Add(id); } catch { }
        }
        return ids.ToArray();
    }

    [Fact]
    public void StartMakesTheCopyReadyAndStartsTheCore()
    {
        string folder = Support.Folder(), home = Support.Folder(), launcher = Path.Combine(folder, "launcher");
        Directory.CreateDirectory(launcher);
        // The launcher runs from its own copy of out/, so the config it rewrites stays inside this
        // test's folder.
        foreach (string file in Directory.GetFiles(Support.Out)) File.Copy(file, Path.Combine(launcher, Path.GetFileName(file)));
        string game = Support.Game(Path.Combine(folder, "Games"), "Skyrim Special Edition", "Skyrim.esm", "Skyrim - Textures0.bsa", "Extra.esp");
        // A copy begun by an earlier start, into which the player put a plugin of their own.
        string copy = Support.Game(Path.Combine(folder, "Games"), ArenaInstallation.Folder, "Mine.esp");
        // The installation file names the source game and so marks the existing folder as a copy
        // the launcher may reuse, unlike the unmarked folder refused in the last test.
        File.WriteAllText(Path.Combine(copy, "arena-installation3888.json"), "{\"source\":\"" + game + "\"}");
        File.WriteAllText(Path.Combine(launcher, "launcher-config.json"), "{\"gamePath\":\"" + game + "\"}");
        string core = Path.Combine(launcher, "CydaRenCore.exe");
        // HOME and XDG_DATA_HOME point into the test folder, where the profile and plugins.txt
        // checks below look.
        var environment = new Dictionary<string, string> { { "HOME", home }, { "XDG_DATA_HOME", Path.Combine(home, ".local", "share") } };
        using (var start = Support.Start(Path.Combine(launcher, "CydaRen.exe"), launcher, environment))
        {
            try
            {
                var watch = Stopwatch.StartNew();
                // Waits up to 90 seconds for the core to appear, and fails early with the exit
                // code if the launcher ended first.
                while (Running(core).Length == 0)
                {
                    Assert.False(start.HasExited, "CydaRen.exe ended with " + (start.HasExited ? start.ExitCode : 0));
                    Assert.True(watch.Elapsed < TimeSpan.FromSeconds(90), "the core was not started");
                    System.Threading.Thread.Sleep(200);
                }
                // Killing the core lets the launcher finish, and it must then exit with 0 within
                // 30 seconds.
                foreach (int id in Running(core)) Process.GetProcessById(id).Kill();
                Assert.True(start.WaitForExit(30000));
                Assert.Equal(0, start.ExitCode);
            }
            finally { if (!start.HasExited) start.Kill(); }
        }
        Assert.True(File.Exists(Path.Combine(copy, "Data", "Skyrim.esm")));
        Assert.True(File.Exists(Path.Combine(copy, "Data", "Skyrim - Textures0.bsa")));
        // Extra.esp is not a base file, so it stays out of the copy while Skyrim.esm and the
        // texture archive come in.
        Assert.False(File.Exists(Path.Combine(copy, "Data", "Extra.esp")));
        Assert.Contains("\"gamePath\":\"" + copy + "\"", File.ReadAllText(Path.Combine(launcher, "launcher-config.json")));
        // The player's plugin is moved out of Data into some folder under
        // Pelraren-DisabledPlugins, which is searched here at any depth.
        Assert.False(File.Exists(Path.Combine(copy, "Data", "Mine.esp")));
        Assert.Single(Directory.GetFiles(Path.Combine(copy, "Pelraren-DisabledPlugins"), "Mine.esp", SearchOption.AllDirectories));
        Assert.True(File.Exists(Path.Combine(home, "ArenaCfg", "Skyrim Special Edition", "SkyrimPrefs.ini")));
        Assert.Contains("*ArenaTextiles.esp", File.ReadAllText(Path.Combine(home, ".local", "share", "Skyrim Special Edition - Arena", "plugins.txt")));
    }

    [Fact]
    public void RestoreCreationsPutsASetAsidePluginBack()
    {
        string copy = Support.Game(Support.Folder(), ArenaInstallation.Folder);
        string batch = Path.Combine(copy, "Arena-Compatibility-Backup", "20260101-000000-batch");
        // The batch sits inside Arena-Compatibility-Backup of the copy, the place where a restore
        // accepts it.
        Support.Write(Path.Combine(batch, "ccBGSSSE001-Fish.esm"), "fish");
        Assert.Equal(0, Support.Run("CydaRen.exe", "--restore-creations", copy, batch));
        Assert.Equal("fish", File.ReadAllText(Path.Combine(copy, "Data", "ccBGSSSE001-Fish.esm")));
        // The file is moved back instead of copied, so the batch no longer holds it.
        Assert.False(File.Exists(Path.Combine(batch, "ccBGSSSE001-Fish.esm")));
    }

    [Fact]
    public void RestoreRefusesABatchOutsideTheBackupAndAPluginAlreadyInData()
    {
        string copy = Support.Game(Support.Folder(), ArenaInstallation.Folder, "ccBGSSSE001-Fish.esm");
        string batch = Path.Combine(copy, "Arena-Compatibility-Backup", "batch");
        Support.Write(Path.Combine(batch, "ccBGSSSE001-Fish.esm"), "saved");
        // Data itself lies outside the backup folder, so it is refused as a batch.
        Assert.Contains("hors de la sauvegarde", Assert.Throws<IOException>(() => ArenaCompatibility.Restore(copy, Path.Combine(copy, "Data"))).Message);
        // A plugin already in Data is not overwritten, and the saved one stays in the batch, as
        // the next check shows.
        Assert.Contains("deja present", Assert.Throws<IOException>(() => ArenaCompatibility.Restore(copy, batch)).Message);
        Assert.Equal("saved", File.ReadAllText(Path.Combine(batch, "ccBGSSSE001-Fish.esm")));
    }

    [Fact]
    public void DiscordPreviewIsRendered()
    {
        string png = Path.Combine(Support.Folder(), "preview.png");
        Assert.Equal(0, Support.Run("CydaRen.exe", "--render-discord-preview", png));
        using (var image = Image.FromFile(png)) Assert.Equal(new Size(208, 68), image.Size);
    }

    [Fact]
    public void OptionsReadAndAtomicWrite()
    {
        string folder = Support.Folder(), path = Path.Combine(folder, "launcher-config.json");
        // A missing file reads as an empty set of values, not as an error.
        Assert.Empty(ArenaOptions.Read(path));
        ArenaOptions.Atomic(path, "{\"a\":1}");
        ArenaOptions.Atomic(path, "{\"gamePath\":\"é\"}");
        Assert.Equal("é", ArenaOptions.Read(path)["gamePath"]);
        // The first byte is the opening brace, so no UTF-8 byte order mark comes before the JSON,
        // even with é in it.
        Assert.Equal(new byte[] { (byte)'{' }, File.ReadAllBytes(path).Take(1).ToArray());
        // Only the config remains after two writes, so no temporary file is left beside it.
        Assert.Single(Directory.GetFiles(folder));
        File.WriteAllText(path, "");
        // An empty file counts as invalid, unlike a missing one.
        Assert.Contains("Configuration Pelraren invalide", Assert.Throws<IOException>(() => ArenaOptions.Read(path)).Message);
    }

    [Fact]
    public void CopyIsRefusedWhileTheGameRuns()
    {
        string folder = Support.Folder(), launcher = Path.Combine(folder, "launcher");
        string game = Support.Game(folder, "Skyrim Special Edition", "Skyrim.esm");
        Support.Write(Path.Combine(launcher, "launcher-config.json"), "{\"gamePath\":\"" + game + "\"}");
        using (var skyrim = Support.Skyrim())
        {
            // The one-argument Prepare takes the game folder from gamePath in the launcher config.
            try { Assert.Contains("Ferme Skyrim", Assert.Throws<IOException>(() => ArenaInstallation.Prepare(launcher)).Message); }
            finally { skyrim.Kill(); }
        }
        // The refusal comes before the copy folder is created next to the game.
        Assert.False(Directory.Exists(Path.Combine(folder, ArenaInstallation.Folder)));
    }

    [Fact]
    public void CopyTakesOnlyBaseFilesAndRefusesAnUnknownFolderOfTheSameName()
    {
        string folder = Support.Folder();
        // Points both static profile folders at the test folder before Prepare runs.
        ArenaInstallation.Documents = ArenaInstallation.Local = Path.Combine(folder, "profile");
        string game = Support.Game(folder, "Skyrim Special Edition", "Skyrim.esm", "Dawnguard.bsa", "Extra.esp", "Scripts/x.pex");
        string launcher = Path.Combine(folder, "launcher");
        Directory.CreateDirectory(launcher);
        string copy = ArenaInstallation.Prepare(launcher, game);
        // Only files at the top of Data with base names are copied, so Extra.esp and the script
        // under Scripts stay behind.
        Assert.Equal(new[] { "Dawnguard.bsa", "Skyrim.esm" }, Directory.GetFiles(Path.Combine(copy, "Data")).Select(Path.GetFileName).OrderBy(n => n).ToArray());
        // Prepare records the source game under arenaBaseGame3888 in the launcher config.
        Assert.Equal(game, ArenaOptions.Read(Path.Combine(launcher, "launcher-config.json"))["arenaBaseGame3888"]);

        string other = Support.Folder(), second = Support.Game(other, "Skyrim Special Edition");
        Support.Write(Path.Combine(other, ArenaInstallation.Folder, "save.txt"), "mine");
        // A folder with the copy's name next to the second game but without an installation file
        // is refused instead of being reused.
        Assert.Contains("sans identification", Assert.Throws<IOException>(() => ArenaInstallation.Prepare(launcher, second)).Message);
        // The player's file is the only entry left, so nothing was written into that folder.
        Assert.Single(Directory.GetFileSystemEntries(Path.Combine(other, ArenaInstallation.Folder)));
    }
}
