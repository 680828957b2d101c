/*
 * Restricts a dedicated copy of the game to a fixed set of plugin files and rewrites the plugin
 * list to match it. Prepare moves each plugin in the copy's Data folder whose name is not in
 * Allowed into a backup folder keyed by content hash, and logs each move. PrepareList rebuilds
 * plugins.txt from its comment lines followed by Approved, in order. Both methods check before
 * each change that the game is closed and that no path passes through a reparse point, so a launch
 * or a link created mid-run stops the work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

public static class PelrarenLoadOrder
{
    /// <summary>
    /// Kept as a replaceable delegate so the running-game check can be swapped out; Closed calls it
    /// before every write step.
    /// </summary>
    internal static Func<bool> IsGameRunning = GameRunning;

    static bool GameRunning()
    {
        foreach (string name in new string[] { "SkyrimSE", "skse64_loader" })
        {
            foreach (Process process in Process.GetProcessesByName(name))
            {
                // The first matching process makes the answer true, so the loop never goes past
                // one hit.
                using (process) return true;
            }
        }
        return false;
    }

    static void Closed()
    {
        if (IsGameRunning()) throw new IOException("Fermez Skyrim avant de préparer les extensions Pelraren.");
    }

    static void Plain(string path)
    {
        // Walks from the full path up through every ancestor to the volume root, where
        // GetDirectoryName returns null. Parts that do not exist yet are skipped, so the check
        // also runs on a destination before it is created.
        for (string item = Path.GetFullPath(path); !String.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
        {
            if ((File.Exists(item) || Directory.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Lien de fichier ou dossier refusé lors de la préparation des extensions.");
            }
        }
    }

    /// <summary>
    /// The case-insensitive set only answers whether a file may stay in Data. The ordered array
    /// Approved below is what PrepareList writes.
    /// </summary>
    static readonly HashSet<string> Allowed = new HashSet<string>(new[] {
        "Skyrim.esm", "Update.esm", "Dawnguard.esm", "HearthFires.esm", "Dragonborn.esm",
        "ArenaTextiles.esp", "PelrarenSupport01.esp", "Vanilla CS.esp",
        "TerrainHelper.esp", "JKs Skyrim.esp", "JKs Skyrim - Rob's Bug Fixes.esp",
        "JK's Raven Rock.esp", "JK's Tel Mithryn.esp", "JK's Sleeping Giant Inn.esp",
        "JK's Riverwood Trader.esp", "JK's Belethor's General Goods.esp", "JK's Warmaiden's.esp",
        "JK's The Bannered Mare.esp", "JK's Dragonsreach.esp", "JKs The Drunken Huntsman.esp",
        "JK's Arcadia's Cauldron.esp", "JK's Temple of Kynareth.esp", "JK's Angelines Aromatics.esp",
        "JK's The Winking Skeever.esp", "JK's Bits and Pieces.esp", "JK's Radiant Raiment.esp",
        "JK's Blue Palace.esp", "JK's Temple of the Divines.esp", "JK's Candlehearth Hall.esp",
        "JK's White Phial.esp", "JK's Sadris Used Wares.esp", "JK's New Gnisis Cornerclub.esp",
        "JK's Palace of the Kings.esp", "JK's Temple of Talos.esp", "JK's Bee and Barb.esp",
        "JK's Elgrims Elixirs.esp", "JK's The Pawned Prawn.esp", "JK's The Ragged Flagon.esp",
        "JK's Mistveil Keep.esp", "JK's Temple of Mara.esp", "JK's Haelga's Bunkhouse.esp",
        "JK's Silver-Blood Inn.esp", "JK's Arnleif and Sons Trading Company.esp", "JK's The Hag's Cure.esp",
        "JK's Understone Keep.esp", "JK's Temple of Dibella.esp", "JK's Jorrvaskr.esp",
        "JK's High Hrothgar.esp", "JK's Sky Haven Temple.esp", "JK's College of Winterhold.esp",
        "JK's Septimus Signus's Outpost.esp", "JK's Sinderion's Field Laboratory.esp", "JK's The Bards College.esp",
        "JK's Castle Dour.esp", "JK's Fort Dawnguard.esp", "JK's Castle Volkihar.esp", "JK's Dark Brotherhood Sanctuary.esp",
        "JK's Nightingale Hall.esp", "JK's Thieves Guild.esp", "JK's Nightgate Inn.esp",
        "Scriptfreeshipsailing.esp", "TheEyesOfBeauty.esp", "ArenaDremora.esp", "PlayableDragon.esp", "RaceMenu.esp", "RaceMenuPlugin.esp"
    }, StringComparer.OrdinalIgnoreCase);
    public static readonly string[] Approved = new[] {
        "Skyrim.esm", "Update.esm", "Dawnguard.esm", "HearthFires.esm", "Dragonborn.esm",
        "ArenaTextiles.esp", "PelrarenSupport01.esp", "Vanilla CS.esp",
        "TerrainHelper.esp", "JKs Skyrim.esp", "JKs Skyrim - Rob's Bug Fixes.esp",
        "JK's Raven Rock.esp", "JK's Tel Mithryn.esp", "JK's Sleeping Giant Inn.esp",
        "JK's Riverwood Trader.esp", "JK's Belethor's General Goods.esp", "JK's Warmaiden's.esp",
        "JK's The Bannered Mare.esp", "JK's Dragonsreach.esp", "JKs The Drunken Huntsman.esp",
        "JK's Arcadia's Cauldron.esp", "JK's Temple of Kynareth.esp", "JK's Angelines Aromatics.esp",
        "JK's The Winking Skeever.esp", "JK's Bits and Pieces.esp", "JK's Radiant Raiment.esp",
        "JK's Blue Palace.esp", "JK's Temple of the Divines.esp", "JK's Candlehearth Hall.esp",
        "JK's White Phial.esp", "JK's Sadris Used Wares.esp", "JK's New Gnisis Cornerclub.esp",
        "JK's Palace of the Kings.esp", "JK's Temple of Talos.esp", "JK's Bee and Barb.esp",
        "JK's Elgrims Elixirs.esp", "JK's The Pawned Prawn.esp", "JK's The Ragged Flagon.esp",
        "JK's Mistveil Keep.esp", "JK's Temple of Mara.esp", "JK's Haelga's Bunkhouse.esp",
        "JK's Silver-Blood Inn.esp", "JK's Arnleif and Sons Trading Company.esp", "JK's The Hag's Cure.esp",
        "JK's Understone Keep.esp", "JK's Temple of Dibella.esp", "JK's Jorrvaskr.esp",
        "JK's High Hrothgar.esp", "JK's Sky Haven Temple.esp", "JK's College of Winterhold.esp",
        "JK's Septimus Signus's Outpost.esp", "JK's Sinderion's Field Laboratory.esp", "JK's The Bards College.esp",
        "JK's Castle Dour.esp", "JK's Fort Dawnguard.esp", "JK's Castle Volkihar.esp", "JK's Dark Brotherhood Sanctuary.esp",
        "JK's Nightingale Hall.esp", "JK's Thieves Guild.esp", "JK's Nightgate Inn.esp",
        "Scriptfreeshipsailing.esp", "TheEyesOfBeauty.esp", "ArenaDremora.esp", "PlayableDragon.esp", "RaceMenu.esp", "RaceMenuPlugin.esp"
    };

    static string Hash(string file)
    {
        // Returns 64 lowercase hex characters. Prepare uses this as a folder name and to compare
        // the source with an existing backup.
        using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(file))
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    static bool Plugin(string file)
    {
        string extension = Path.GetExtension(file);
        // Only the final extension counts, so "Foo.ESL" matches but "Foo.esp.bak" does not.
        return String.Equals(extension, ".esm", StringComparison.OrdinalIgnoreCase) ||
            String.Equals(extension, ".esp", StringComparison.OrdinalIgnoreCase) ||
            String.Equals(extension, ".esl", StringComparison.OrdinalIgnoreCase);
    }

    public static int Prepare(string root)
    {
        // Trailing separators are trimmed so GetFileName yields the folder name. Without this,
        // "...\Skyrim Special Edition - Pelraren\" would give an empty name and be refused.
        root = Path.GetFullPath(root).TrimEnd('\\', '/');
        if (!String.Equals(Path.GetFileName(root), "Skyrim Special Edition - Pelraren", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Le dossier du jeu solo est protégé.");
        Closed(); Plain(root);
        string data = Path.Combine(root, "Data");
        Plain(data);
        if (!File.Exists(Path.Combine(root, "SkyrimSE.exe")) || !Directory.Exists(data))
            throw new IOException("Copie Pelraren incomplète.");
        List<string> removed = new List<string>();
        // GetFiles is not recursive, so plugins in subfolders of Data are left alone.
        foreach (string file in Directory.GetFiles(data))
        {
            if (Plugin(file) && !Allowed.Contains(Path.GetFileName(file))) { Plain(file); removed.Add(file); }
        }
        // When nothing needs removing, the method returns before the backup folder or the log
        // exists.
        if (removed.Count == 0) return 0;
        string backup = Path.Combine(root, "Pelraren-DisabledPlugins");
        Plain(backup);
        // A dry pass that hashes every file and checks every destination path for links before
        // anything is created or moved.
        foreach (string source in removed)
        {
            string hash = Hash(source);
            // The hash folder keeps two different files with the same name apart, for example
            // backup\<hashA>\X.esp and backup\<hashB>\X.esp.
            string destination = Path.Combine(backup, hash, Path.GetFileName(source));
            Plain(destination);
        }
        string log = Path.Combine(backup, "RESTAURATION.txt");
        Plain(log);
        Closed(); Directory.CreateDirectory(backup);
        foreach (string source in removed)
        {
            Closed(); Plain(source);
            string hash = Hash(source);
            string destination = Path.Combine(backup, hash, Path.GetFileName(source));
            Plain(destination);
            // An existing backup under the same hash must still hash the same, otherwise the copy
            // on disk was changed and is not trusted as a match.
            if (File.Exists(destination) && Hash(destination) != hash)
                throw new IOException("Sauvegarde d'extension incohérente : " + Path.GetFileName(source));
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // The log entry is written before the move, so it also records a file whose move then
            // fails.
            File.AppendAllText(log, DateTime.UtcNow.ToString("o") + " Pelraren 0.39.79\r\n" +
                "Origine : " + source + "\r\nSauvegarde : " + destination + "\r\nSHA256 : " + hash +
                "\r\nExtension extérieure à la liste du serveur, conservée hors de Data. Ne pas restaurer dans Pelraren sans mise à jour de compatibilité. Le jeu solo reste inchangé.\r\n\r\n", new UTF8Encoding(false));
            Closed();
            Plain(source); Plain(destination);
            if (File.Exists(destination))
            {
                if (Hash(source) != hash) throw new IOException("Extension modifiée pendant la préparation.");
                File.Delete(source);
            }
            else File.Move(source, destination);
        }
        return removed.Count;
    }

    public static bool PrepareList(string path = null)
    {
        Closed();
        path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Skyrim Special Edition - Arena", "plugins.txt");
        Plain(path);
        string current = File.Exists(path) ? File.ReadAllText(path) : "";
        List<string> lines = new List<string>();
        // Only lines that are comments after leading whitespace survive, and every plugin entry is
        // replaced. An empty or missing file splits to one empty line, which is dropped.
        foreach (string line in current.Replace("\r\n", "\n").Split('\n')) if (line.TrimStart().StartsWith("#")) lines.Add(line);
        foreach (string plugin in Approved) lines.Add("*" + plugin);
        // CRLF separators plus a trailing CRLF. A file with the same entries but LF endings still
        // differs and is rewritten.
        string expected = String.Join("\r\n", lines) + "\r\n";
        if (current == expected) return false;
        string backup = path + ".before-pelraren3963.bak"; Plain(backup);
        Closed(); Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The backup is made only when none exists yet, so later runs keep the first original.
        if (File.Exists(path) && !File.Exists(backup)) File.Copy(path, backup);
        // Writing to a unique temp file and then replacing or moving it means plugins.txt never
        // holds half-written content. The finally block removes the temp file when the swap did
        // not consume it.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, expected, new UTF8Encoding(false)); Closed(); Plain(path); if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        return true;
    }
}
