/*
 * Drives the options panel on the shared UI thread against a config file that holds three keys.
 * Choosing a folder that holds the game rewrites only gamePath and closes the launcher, while a
 * folder without it leaves the file untouched.
 */
using System.IO;
using Xunit;

public class OptionsTests
{
    static string Config(string folder)
    {
        string path = Path.Combine(folder, "launcher-config.json");
        // The two paths and the port are values the panel must carry over unchanged when it
        // rewrites gamePath.
        File.WriteAllText(path, "{\"gamePath\":\"/jeu/Skyrim Special Edition - Pelraren\",\"arenaBaseGame3888\":\"/jeu/Skyrim Special Edition\",\"serverPort\":7777}");
        return path;
    }

    [Fact]
    public void PanelSavesAChosenSkyrimFolderAndClosesTheLauncher()
    {
        string folder = Support.Folder(), path = Config(folder), chosen = Support.Game(Support.Folder(), "Skyrim");
        Support.Ui(() =>
        {
            int closed = 0;
            using (var panel = new ArenaOptions(folder, () => closed++))
            {
                // ChangeGame returns null on success and an error text otherwise, and the close
                // callback counts its calls so that exactly one can be checked.
                Assert.Null(panel.ChangeGame(chosen));
                Assert.Equal(1, closed);
            }
        });
        var values = ArenaOptions.Read(path);
        Assert.Equal(chosen, values["gamePath"]);
        Assert.Equal(7777, values["serverPort"]);
        Assert.Equal("/jeu/Skyrim Special Edition", values["arenaBaseGame3888"]);
    }

    [Fact]
    public void FolderWithoutSkyrimIsRefused()
    {
        string folder = Support.Folder(), path = Config(folder), before = File.ReadAllText(path), empty = Support.Folder();
        Support.Ui(() =>
        {
            int closed = 0;
            using (var panel = new ArenaOptions(folder, () => closed++))
                Assert.Equal("Dossier Skyrim introuvable : " + empty, panel.ChangeGame(empty));
            Assert.Equal(0, closed);
        });
        // Comparing the whole text shows that a refused choice writes nothing, not even the same
        // values again.
        Assert.Equal(before, File.ReadAllText(path));
    }
}
