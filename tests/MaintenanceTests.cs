/*
 * Runs the maintenance program against made-up game folders and checks its exit code and the
 * progress file it writes. A clean archive is unpacked into the Arena copy. The untouched game
 * folder, an archive entry that leaves the copy, and a self-update while the game runs are each
 * refused with a message.
 */
using System.IO;
using Xunit;

public class MaintenanceTests
{
    /// <summary>
    /// Passes out/ as the launcher folder, appends any extra switches after the fixed ones and
    /// returns the exit code of the process.
    /// </summary>
    static int Repair(string progress, string game, string archive, params string[] more)
    {
        var args = new System.Collections.Generic.List<string> { "--launcher-dir", Support.Out, "--progress-file", progress, "--game-path", game, "--archive", archive };
        args.AddRange(more);
        return Support.Run("PelrarenMaintenance.exe", args.ToArray());
    }

    [Fact]
    public void GoodArchiveIsExtractedIntoTheCopy()
    {
        string folder = Support.Folder(), copy = Support.Game(folder, ArenaInstallation.Folder);
        string zip = Support.Zip(Path.Combine(folder, "fix.zip"), "Data/fixed.txt"), progress = Path.Combine(folder, "progress.txt");
        Assert.Equal(0, Repair(progress, copy, zip));
        Assert.Equal("Data/fixed.txt", File.ReadAllText(Path.Combine(copy, "Data", "fixed.txt")));
        // The progress file begins with the percentage on its own line, so a finished run starts
        // with 100 and a newline.
        Assert.StartsWith("100\n", File.ReadAllText(progress));
    }

    [Fact]
    public void SoloGameFolderIsRefused()
    {
        string folder = Support.Folder(), game = Support.Game(folder, "Skyrim Special Edition"), progress = Path.Combine(folder, "progress.txt");
        // The archive named here does not exist, so the refusal with exit 22 is expected from the
        // game folder alone.
        Assert.Equal(22, Repair(progress, game, Path.Combine(folder, "none.zip")));
        Assert.Contains("Dossier solo protégé", File.ReadAllText(progress));
    }

    [Fact]
    public void RefusedExtractionKeepsTheEngineCodeWithTheRewrittenText()
    {
        string folder = Support.Folder(), copy = Support.Game(folder, ArenaInstallation.Folder);
        // The entry name climbs out of the target folder with ../, so extraction must stop instead
        // of writing it.
        string zip = Support.Zip(Path.Combine(folder, "bad.zip"), "../escape.txt"), progress = Path.Combine(folder, "progress.txt");
        Assert.Equal(1, Repair(progress, copy, zip));
        Assert.Contains("Extraction interrompue", File.ReadAllText(progress));
    }

    [Fact]
    public void SelfUpdateIsRefusedWhileTheGameRuns()
    {
        string folder = Support.Folder(), copy = Support.Game(folder, ArenaInstallation.Folder), progress = Path.Combine(folder, "progress.txt");
        using (var game = Support.Skyrim())
        {
            // The kill sits in finally so that a failed assertion does not leave the fake SkyrimSE
            // process running for its 120 seconds.
            try { Assert.Equal(20, Repair(progress, copy, Path.Combine(folder, "none.zip"), "--mode", "self-update")); }
            finally { game.Kill(); }
        }
        Assert.Contains("Fermez Skyrim", File.ReadAllText(progress));
    }
}
