/*
 * Moves a fixed list of executables into a backup folder when a JSON manifest lists their SHA-256
 * digest as retired. Files that are unlisted, missing, behind a reparse point or run by a process
 * stay where they are.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

internal static class PelrarenExecutableMigration {
    static string Hash(string file) {
        using (SHA256 sha = SHA256.Create())
        using (FileStream stream = File.OpenRead(file))
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>True when a process runs from the file, or when that cannot be ruled out.</summary>
    internal static bool ProcessBusy(string file) {
        foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(file))) {
            using (process) {
                try {
                    // Processes are matched by file name without extension, then by full
                    // main-module path. Any error reading the module, such as denied access,
                    // counts as busy.
                    if (string.Equals(process.MainModule.FileName, Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase)) return true;
                } catch {
                    return true;
                }
            }
        }
        return false;
    }

    public static void Run(string dir) {
        string manifest = Path.Combine(dir, "pelraren-migration3957.json");
        if (!File.Exists(manifest) || !ArenaCleanup.SafeTree(dir, manifest)) return;
        // Each executable name, written with '/', maps to every digest accepted as retired.
        var retiredHashes = new JavaScriptSerializer().Deserialize<Dictionary<string, string[]>>(File.ReadAllText(manifest));
        string backup = Path.Combine(dir, "migration-backup3957");
        if (!Directory.Exists(backup)) Directory.CreateDirectory(backup);
        if (!ArenaCleanup.SafeTree(dir, backup)) return;
        string[] executables = new string[]{
            "ArenaLauncher.exe", "ArenaLauncherCore.exe", "ArenaMaintenance.exe", "ArenaMaintenanceCore.exe",
            "UninstallArena.exe", "tools/ArenaVoice/ArenaVoice.exe", "runtime/ArenaVoice/ArenaVoice.exe"
        };
        foreach (string name in executables) {
            string path = Path.Combine(dir, name.Replace('/', Path.DirectorySeparatorChar));
            string[] hashes;
            if (!retiredHashes.TryGetValue(name, out hashes) || !File.Exists(path) || !ArenaCleanup.SafeTree(dir, path) || ProcessBusy(path)) continue;
            string hash = Hash(path);
            if (Array.IndexOf(hashes, hash) < 0) continue;
            // For example, tools/ArenaVoice/ArenaVoice.exe becomes
            // tools_ArenaVoice_ArenaVoice.exe-<first 12 hex digits>.retired. If a backup with that
            // name already exists, the original stays, and an IOException during the move is
            // ignored.
            string target = Path.Combine(backup, name.Replace('/', '_') + "-" + hash.Substring(0, 12) + ".retired");
            if (!File.Exists(target)) {
                try { File.Move(path, target); }
                catch (IOException) { }
            }
        }
    }
}
