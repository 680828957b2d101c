/*
 * Removes leftovers of an older install: after the executable migration, it deletes superseded
 * source-0.37/0.38 folders and, when a game directory is given, deletes files under its Data
 * folder whose SHA-256 digest matches a manifest. Every deletion first passes SafeTree, which
 * rejects paths outside the root or touching a reparse point. The first error stops the remaining
 * cleanup, and its message is appended to a log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class ArenaCleanup {
    /// <summary>True when path lies under root and neither it, its parents up to root, nor anything below it is a reparse point.</summary>
    public static bool SafeTree(string root, string path) {
        // The trailing separator makes the prefix check match whole folder names, so a sibling
        // such as root2 is not taken as inside root.
        string rootPrefix = Path.GetFullPath(root).TrimEnd(new char[]{ Path.DirectorySeparatorChar }) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(path);
        if (!full.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) return false;
        // The walk stops after checking the root folder itself, which is the prefix minus its
        // trailing separator. A missing path makes GetAttributes throw rather than return false.
        for (string current = full; current != null && current.Length >= rootPrefix.Length - 1; current = Path.GetDirectoryName(current))
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return false;
        if (Directory.Exists(full)) {
            foreach (string entry in Directory.GetFileSystemEntries(full))
                if (!SafeTree(root, entry)) return false;
        }
        return true;
    }

    public static void Run(string dir, string game) {
        try { PelrarenExecutableMigration.Run(dir); }
        catch { }
        // The migration above runs regardless and its errors are ignored; the deletions need
        // CydaRenCore.exe in dir.
        if (!File.Exists(Path.Combine(dir, "CydaRenCore.exe"))) return;
        try {
            // Substring(7) drops "source-", so source-0.38.10 gives version 0.38.10.
            string[] sources = Directory.GetDirectories(dir)
                .Where(p => Regex.IsMatch(Path.GetFileName(p), @"^source-0\.(37|38)\.\d{2}$"))
                .OrderByDescending(p => new Version(Path.GetFileName(p).Substring(7)))
                .ToArray();
            Version cutoff = new Version("0.39.27");
            int kept = 0;
            foreach (string source in sources) {
                Version version = new Version(Path.GetFileName(source).Substring(7));
                if (version >= cutoff) continue;
                // The newest old source folder is kept.
                if (kept++ == 0) continue;
                if (SafeTree(dir, source)) Directory.Delete(source, true);
            }

            string manifest = Path.Combine(dir, "retired-wheel3835.json");
            if (game != null && File.Exists(manifest)) {
                // Keys are paths relative to Data written with '/', and values are lowercase hex
                // digests that must match exactly.
                var retired = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(manifest));
                string data = Path.Combine(game, "Data");
                foreach (KeyValuePair<string, string> entry in retired) {
                    string target = Path.GetFullPath(Path.Combine(data, entry.Key.Replace('/', Path.DirectorySeparatorChar)));
                    if (!File.Exists(target) || !SafeTree(data, target)) continue;
                    string hash;
                    using (SHA256 sha = SHA256.Create())
                    using (FileStream stream = File.OpenRead(target))
                        hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    if (hash != entry.Value) continue;
                    File.Delete(target);
                }
            }
        } catch (Exception ex) {
            try { File.AppendAllText(Path.Combine(dir, "arena-cleanup.log"), DateTime.UtcNow.ToString("o") + " " + ex.Message + Environment.NewLine); }
            catch { }
        }
    }
}
