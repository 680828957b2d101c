/*
 * Extracts an archive named on the command line into a destination folder. Non-zip archives go to
 * a separate executable beside this one, with each argument requoted. Zip archives are read entry
 * by entry here, and each target path must stay under the destination and cross no reparse point
 * before anything is written. Shader files already present with identical content are left
 * untouched, and the PelrarenGraphics and PelrarenLoadOrder steps run around the extraction. Any
 * exception is printed, appended to a log in the current directory, and becomes exit code 2.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

class ArenaExtract
{
    // Comparaison en flux, sans charger le fichier en entier.
    static bool SameShader(ZipArchiveEntry entry, string path)
    {
        // Only entries under Data/Shaders/ (either slash, any case) whose target file exists with
        // the same length go on to the byte comparison; everything else counts as different and is
        // written.
        bool same = entry.FullName.Replace('\\', '/').StartsWith("Data/Shaders/", StringComparison.OrdinalIgnoreCase) && File.Exists(path) && new FileInfo(path).Length == entry.Length;
        if (!same) return false;
        using (Stream input = entry.Open())
        using (FileStream output = File.OpenRead(path))
        {
            var expected = new byte[64 * 1024];
            var actual = new byte[64 * 1024];
            int read;
            while ((read = input.Read(expected, 0, expected.Length)) > 0)
            {
                // The file is read until it has filled as many bytes as the entry gave, since one
                // Read may return fewer; a file that ends early makes the result different.
                int filled = 0;
                while (filled < read)
                {
                    int match = output.Read(actual, filled, read - filled);
                    if (match == 0) return false;
                    filled += match;
                }
                for (int i = 0; i < read; i++) { if (expected[i] != actual[i]) return false; }
            }
            // Both streams must end together, so an extra trailing byte in the file means
            // different.
            return output.ReadByte() == -1;
        }
    }
    /// <summary>
    /// Wraps an argument in double quotes under the Windows argument-parsing convention, where
    /// backslashes are doubled only before a quote or the closing quote. Example: a\"b becomes
    /// "a\\\"b", and C:\dir\ becomes "C:\dir\\".
    /// </summary>
    static string Quote(string s)
    {
        var builder = new System.Text.StringBuilder("\"");
        int slashes = 0;
        foreach (char c in s)
        {
            if (c == '\\') { slashes++; continue; }
            if (c == '"') { builder.Append('\\', slashes * 2 + 1); builder.Append(c); slashes = 0; continue; }
            builder.Append('\\', slashes); slashes = 0; builder.Append(c);
        }
        builder.Append('\\', slashes * 2); return builder.Append('"').ToString();
    }
    // Un parcours purement lexical ne couvre pas les symlinks de repertoire
    // parents : on parcourt toute la chaine d'ascendants.
    static void Plain(string p)
    {
        string fullPath = Path.GetFullPath(p);
        // GetDirectoryName returns null once the drive root has been checked, which ends the walk.
        while (!string.IsNullOrEmpty(fullPath))
        {
            if ((File.Exists(fullPath) || Directory.Exists(fullPath)) && (File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0) throw new IOException("Lien de fichier ou dossier refuse : " + fullPath);
            fullPath = Path.GetDirectoryName(fullPath);
        }
    }
    static int Main(string[] args)
    {
        string archive = null, dest = null;
        try
        {
            foreach (string a in args)
            {
                // An argument starting with -o gives the destination; any other argument that is
                // not x and has no leading dash is the archive, and later ones overwrite earlier
                // ones.
                if (a.StartsWith("-o")) dest = a.Substring(2);
                else if (a != "x" && !a.StartsWith("-")) archive = a;
            }
            if (archive == null || dest == null) throw new ArgumentException("Extraction : archive et destination requises.");
            if (!string.Equals(Path.GetExtension(archive), ".zip", StringComparison.OrdinalIgnoreCase))
            {
                // Les archives 7z continuent d'utiliser l'outil historique.
                string[] forwarded = new string[args.Length];
                for (int i = 0; i < args.Length; i++) forwarded[i] = Quote(args[i]);
                var startInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "7zr-core.exe"), string.Join(" ", forwarded));
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                using (Process process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    // The follow-up steps run only when the external tool exits with 0.
                    if (process.ExitCode == 0 && PelrarenGraphics.IsPelraren(dest)) { PelrarenGraphics.Prepare(dest); PelrarenLoadOrder.Prepare(dest); }
                    return process.ExitCode;
                }
            }
            string fullDestination = Path.GetFullPath(dest);
            // The trailing separator keeps the prefix test below from accepting a sibling folder
            // such as dest2 for dest.
            string root = fullDestination.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            Plain(root);
            Directory.CreateDirectory(root);
            if (PelrarenGraphics.IsPelraren(root) && File.Exists(Path.Combine(root, "SkyrimSE.exe"))) { PelrarenGraphics.Prepare(root); PelrarenLoadOrder.Prepare(root); }
            using (var source = File.OpenRead(archive))
            using (var zip = new ZipArchive(source, ZipArchiveMode.Read))
                foreach (var entry in zip.Entries)
                {
                    string relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    // A colon could root the combined path on another drive or name a file stream.
                    if (relative.Contains(":")) throw new IOException("Chemin d’archive interdit.");
                    string fullPath = Path.GetFullPath(Path.Combine(root, relative));
                    if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("Chemin hors du dossier d’extraction.");
                    // The upper 16 bits hold Unix mode bits, and file type 0xA000 marks a symbolic
                    // link.
                    if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new IOException("Lien dans l’archive refuse.");
                    Plain(fullPath);
                    // Entries ending in a slash are directories and are only created.
                    if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")) { Directory.CreateDirectory(fullPath); continue; }
                    if (PelrarenGraphics.SkipInstall(root, fullPath)) continue;
                    if (SameShader(entry, fullPath)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                    // FileMode.Create truncates any existing file of the same name.
                    using (var input = entry.Open()) using (var output = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None)) input.CopyTo(output);
                }
            // The Prepare steps run again after extraction; the earlier call happened only if the
            // executable file was already present.
            if (PelrarenGraphics.IsPelraren(root)) { PelrarenGraphics.Prepare(root); PelrarenLoadOrder.Prepare(root); }
            return 0;
        }
        catch (Exception ex) { Console.Error.WriteLine(ex.Message); try { File.AppendAllText(Path.Combine(Environment.CurrentDirectory, "arena-extraction.log"), DateTime.UtcNow.ToString("o") + " " + ex + Environment.NewLine); } catch { } return 2; }
    }
}
