/*
 * Builds a fake launcher folder with a manifest of installed files and a Mono registry entry under
 * a private HOME. It then runs the uninstaller and answers its message boxes. A manifest of paths
 * inside the root removes exactly the listed files, the manifest and the registry entry. One path
 * outside the root makes the uninstaller remove nothing and exit with 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

public class UninstallTests
{
    /// <summary>
    /// Mono keeps registry keys as folders under HOME, and the tests check whether this whole
    /// folder is removed or kept.
    /// </summary>
    static readonly string Key = Path.Combine(".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "arena");

    /// <summary>An installed launcher folder, and the registry entry that Mono keeps under HOME.</summary>
    static string Install(string home, string manifest)
    {
        string root = Path.Combine(Support.Folder(), "Pelraren");
        Support.Write(Path.Combine(root, "CydaRen.exe"), "exe");
        Support.Write(Path.Combine(root, "tools", "a.dll"), "dll");
        Support.Write(Path.Combine(root, "settings.json"), "{}");
        File.WriteAllText(Path.Combine(root, "arena-installed-files.txt"), manifest);
        // values.xml holds the key's values for Mono, and InstallLocation points at the root just
        // built.
        Support.Write(Path.Combine(home, Key, "values.xml"), "<values>\n<value name=\"InstallLocation\"\ntype=\"string\">" + root + "</value>\n</values>\n");
        return root;
    }

    static int Remove(string home, string root)
    {
        var environment = new Dictionary<string, string> { { "HOME", home } };
        // The root is passed as base64 of its UTF-8 bytes, and Support.Answer confirms each
        // Pelraren message box until the process ends.
        using (var process = Support.Start(Path.Combine(Support.Out, "UninstallArena.exe"), home, environment, "--remove", Convert.ToBase64String(Encoding.UTF8.GetBytes(root))))
            return Support.Answer(process);
    }

    [Fact]
    public void ListedFilesAndTheRegistryEntryAreRemoved()
    {
        string home = Support.Folder();
        string root = Install(home, "CydaRen.exe\ntools/a.dll\n");
        Assert.Equal(0, Remove(home, root));
        Assert.False(File.Exists(Path.Combine(root, "CydaRen.exe")));
        Assert.False(File.Exists(Path.Combine(root, "tools", "a.dll")));
        Assert.False(File.Exists(Path.Combine(root, "arena-installed-files.txt")));
        // settings.json is not in the manifest, so it survives.
        Assert.True(File.Exists(Path.Combine(root, "settings.json")));
        Assert.False(Directory.Exists(Path.Combine(home, Key)));
    }

    [Fact]
    public void AnEntryOutsideTheRootRemovesNothing()
    {
        string home = Support.Folder();
        string outside = Path.Combine(Support.Folder(), "other.txt");
        File.WriteAllText(outside, "other");
        // The manifest lists a file inside the root before the outside one.
        string root = Install(home, "CydaRen.exe\n" + outside + "\n");
        Assert.Equal(1, Remove(home, root));
        // Even the valid first entry stays, so the whole manifest is checked before anything is
        // deleted.
        Assert.True(File.Exists(Path.Combine(root, "CydaRen.exe")));
        Assert.True(File.Exists(outside));
        Assert.True(File.Exists(Path.Combine(root, "arena-installed-files.txt")));
        Assert.True(Directory.Exists(Path.Combine(home, Key)));
    }
}
