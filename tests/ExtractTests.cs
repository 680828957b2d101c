/*
 * Runs 7zr.exe on archives built by the tests and checks what lands in the game copy: ordinary
 * files arrive, some names are kept out of Data or moved aside, unchanged files keep their date,
 * and entries leaving the target or marked as links end the run with nothing written.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

public class ExtractTests
{
    /// <summary>
    /// Each fact builds its game copy under the same folder name the installation code uses.
    /// </summary>
    const string Copy = ArenaInstallation.Folder;

    static string Zip(string folder, params string[] entries) { return Support.Zip(Path.Combine(folder, "a.zip"), entries); }

    [Fact]
    public void ZipIsExtractedIntoTheCopyWithoutRetiredFilesOrOutsidePlugins()
    {
        string folder = Support.Folder(), copy = Support.Game(folder, Copy);
        // Each entry holds its own path as content, as the a.dds check reads back; Dawnguard.esm
        // stays in Data, CommunityShaders.dll must not arrive, and Extra.esp must turn up exactly
        // once under Pelraren-DisabledPlugins instead.
        string zip = Zip(folder, "Data/Textures/a.dds", "Data/SKSE/Plugins/CommunityShaders.dll", "Data/Extra.esp", "Data/Dawnguard.esm");
        Assert.Equal(0, Support.Run("7zr.exe", "x", zip, "-o" + copy));
        Assert.Equal("Data/Textures/a.dds", File.ReadAllText(Path.Combine(copy, "Data", "Textures", "a.dds")));
        Assert.True(File.Exists(Path.Combine(copy, "Data", "Dawnguard.esm")));
        Assert.False(File.Exists(Path.Combine(copy, "Data", "SKSE", "Plugins", "CommunityShaders.dll")));
        Assert.False(File.Exists(Path.Combine(copy, "Data", "Extra.esp")));
        Assert.Single(Directory.GetFiles(Path.Combine(copy, "Pelraren-DisabledPlugins"), "Extra.esp", SearchOption.AllDirectories));
    }

    [Fact]
    public void UnchangedShaderIsLeftAndChangedOneWritten()
    {
        string folder = Support.Folder(), copy = Support.Game(folder, Copy);
        string same = Path.Combine(copy, "Data", "Shaders", "Same.hlsl"), changed = Path.Combine(copy, "Data", "Shaders", "Changed.hlsl");
        Support.Write(same, "Data/Shaders/Same.hlsl");
        Support.Write(changed, "Data/Shaders/Other.hlsl");
        // Same.hlsl already holds what the archive carries and gets an old date, so an unchanged
        // date afterwards shows it was not rewritten; Changed.hlsl starts with other content and
        // must be overwritten.
        var old = new DateTime(2001, 1, 1);
        File.SetLastWriteTimeUtc(same, old);
        Assert.Equal(0, Support.Run("7zr.exe", "x", Zip(folder, "Data/Shaders/Same.hlsl", "Data/Shaders/Changed.hlsl"), "-o" + copy));
        Assert.Equal(old, File.GetLastWriteTimeUtc(same));
        Assert.Equal("Data/Shaders/Changed.hlsl", File.ReadAllText(changed));
    }

    [Theory]
    [InlineData("../outside.txt", false)]
    [InlineData("Data/a:b.txt", false)]
    [InlineData("Data/link", true)]
    public void EntriesLeavingTheFolderOrLinksStopTheExtraction(string entry, bool link)
    {
        string folder = Support.Folder(), target = Path.Combine(folder, "target");
        string zip = Path.Combine(folder, "bad.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            var item = archive.CreateEntry(entry);
            // Only the case whose link parameter is true gives the entry this fixed external
            // attributes value, unlike a plain file's.
            if (link) item.ExternalAttributes = unchecked((int)0xA1FF0000);
            using (var writer = new StreamWriter(item.Open())) writer.Write("/etc/passwd");
        }
        // Every bad entry is expected to end with exit code 2, nothing written beside the folder
        // and the target left empty.
        Assert.Equal(2, Support.Run("7zr.exe", "x", zip, "-o" + target));
        Assert.False(File.Exists(Path.Combine(folder, "outside.txt")));
        Assert.Empty(Directory.GetFileSystemEntries(target));
    }

    [Fact]
    public void OtherArchivesGoThrough7zrCoreAndTheCopyIsMadeReady()
    {
        string folder = Support.Folder(), copy = Support.Game(folder, Copy);
        string source = Support.Folder();
        Support.Write(Path.Combine(source, "Data", "readme.txt"), "hello");
        Support.Write(Path.Combine(source, "Data", "Extra.esp"), "extra");
        string archive = Path.Combine(folder, "a.7z");
        // The .7z is packed by the system's 7zr, so this archive is not a zip; the extraction also
        // passes -y, and Extra.esp must still stay out of Data.
        Assert.Contains("Everything is Ok", Support.Tool("sh", "-c \"cd '" + source + "' && 7zr a '" + archive + "' Data\""));
        Assert.Equal(0, Support.Run("7zr.exe", "x", archive, "-o" + copy, "-y"));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(copy, "Data", "readme.txt")));
        Assert.False(File.Exists(Path.Combine(copy, "Data", "Extra.esp")));
    }
}
