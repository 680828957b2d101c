/*
 * Prepares a separate copy of the game next to the original install and shows the launcher panels
 * that sit beside it. Prepare picks the source folder and renames a legacy copy through
 * MigrateManagedFolder. It copies only the files BaseFile accepts, checking each one by hash, then
 * sets up the profile folders and saves the copy's path in the launcher config. Plain runs before
 * each file system step and stops at any path that passes through a link. ArenaJournal,
 * ArenaChrome and PelrarenBrand are borderless child forms that draw notes, header and footer art,
 * and a logo, all scaled to their width.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Net.Http;

public static class ArenaInstallation {
    public const string Folder = "Skyrim Special Edition - Pelraren";
    public const string LegacyFolder = "Skyrim Special Edition - Arena";
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    internal static string Documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
    internal static string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    /// <summary>
    /// Receives (done, total, label) while bytes are copied, and (0, 0, status) for status text; it
    /// may be null.
    /// </summary>
    internal static Action<long, long, string> Progress;

    /// <summary>
    /// Walks from the full path up to the drive root and throws if any existing part is a reparse
    /// point. For C:\A\B\c.txt it checks c.txt, B, A and C:\, and stops when GetDirectoryName
    /// returns null at the root.
    /// </summary>
    static void Plain(string p) {
        for (string current = Path.GetFullPath(p); !String.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Copie interrompue : lien de fichier ou dossier dans " + current);
    }
    /// <summary>
    /// Compares full paths without case and ignores a trailing backslash, so "C:\A\" equals "c:\a".
    /// </summary>
    static bool Same(string a, string b) {
        return String.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Adds a backslash before the prefix test, so C:\Games\X\Y is inside C:\Games\X but
    /// C:\Games\XY is not.
    /// </summary>
    static bool Inside(string a, string b) {
        return Same(a, b) || Path.GetFullPath(a).StartsWith(Path.GetFullPath(b).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Returns the SHA-256 of the file as dash-separated hex, so two files match only if their
    /// bytes do.
    /// </summary>
    static string Hash(string p) {
        using (SHA256 sha = SHA256.Create())
        using (FileStream file = File.OpenRead(p)) return BitConverter.ToString(sha.ComputeHash(file));
    }

    /// <summary>
    /// Accepts only a fixed set of names, either at the root or directly in Data; anything deeper
    /// in Data is refused. For example, "Data/Update.esm" passes, while "Data/Sub/x.esm" and a root
    /// "readme.txt" do not.
    /// </summary>
    internal static bool BaseFile(string relative) {
        relative = relative.Replace('\\', '/');
        if (relative.IndexOf('/') < 0) return new[] { "SkyrimSE.exe", "SkyrimSELauncher.exe", "Skyrim_Default.ini", "steam_api64.dll", "binkw64.dll", "bink2w64.dll" }.Contains(relative, StringComparer.OrdinalIgnoreCase);
        if (!relative.StartsWith("Data/", StringComparison.OrdinalIgnoreCase) || relative.Substring(5).Contains('/')) return false;
        string item = relative.Substring(5), label = Path.GetFileNameWithoutExtension(item), extension = Path.GetExtension(item);
        if (extension.Equals(".esm", StringComparison.OrdinalIgnoreCase)) return new[] { "Skyrim", "Update", "Dawnguard", "HearthFires", "Dragonborn" }.Contains(label, StringComparer.OrdinalIgnoreCase);
        if (!extension.Equals(".bsa", StringComparison.OrdinalIgnoreCase)) return false;
        return new[] { "Update", "Dawnguard", "HearthFires", "Dragonborn" }.Contains(label, StringComparer.OrdinalIgnoreCase) ||
               Regex.IsMatch(label, @"^Skyrim - (Animations|Interface|Meshes[01]|Misc|Shaders|Sounds|Textures[0-9]|Voices_[a-z]{2}[0-9])$", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Returns the source unchanged unless its folder name is LegacyFolder. Otherwise it renames
    /// that folder to Folder in the same parent and returns the new path.
    /// </summary>
    internal static string MigrateManagedFolder(string source) {
        if (!String.Equals(Path.GetFileName(source), LegacyFolder, StringComparison.OrdinalIgnoreCase)) return source;
        if (ArenaCompatibility.IsGameRunning()) throw new IOException("Ferme Skyrim pour terminer le passage à Pelraren.");
        string parent = Path.GetDirectoryName(source), cleanPath = Path.Combine(parent, Folder);
        Plain(source);
        Plain(cleanPath);
        // Checks that the new path stays in the same parent and that neither folder contains the
        // other before anything is moved.
        if (!Same(Path.GetDirectoryName(cleanPath), parent) || Inside(cleanPath, source) || Inside(source, cleanPath))
            throw new IOException("Dossier de migration invalide.");
        // A missing source counts as done only when the new folder has the game exe and a
        // migration record whose "previous" entry is this source. This lets a repeat call return
        // the new path after a rename that has already happened.
        if (!Directory.Exists(source)) {
            string record = Path.Combine(cleanPath, "pelraren-migration3957.json");
            Plain(record);
            if (File.Exists(record) && File.Exists(Path.Combine(cleanPath, "SkyrimSE.exe"))) {
                var value = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(record));
                object previous;
                if (value != null && value.TryGetValue("previous", out previous) && Same(Convert.ToString(previous), source))
                    return cleanPath;
            }
            throw new IOException("La copie du jeu est introuvable. Aucun dossier n’a été modifié.");
        }
        string identity = Path.Combine(source, "arena-installation3888.json");
        string legacy = Path.Combine(source, "Data", "Platform", "Distribution", "arena-client-patch.json");
        Plain(identity);
        Plain(legacy);
        // Only a folder that holds one of the two identity files is renamed, so an unrelated
        // folder with the legacy name is left alone.
        if (!File.Exists(identity) && !File.Exists(legacy))
            throw new IOException("Le dossier Pelraren n’est pas identifié comme une copie du serveur. Son contenu est conservé.");
        if (Directory.Exists(cleanPath) || File.Exists(cleanPath)) throw new IOException("Le dossier Pelraren existe déjà. Aucun dossier n’a été fusionné ni remplacé : " + cleanPath);
        string migrationFile = Path.Combine(source, "pelraren-migration3957.json");
        Plain(migrationFile);
        // The record is written inside the source before the move, so it moves along with the
        // folder and the missing-source branch above can find it later.
        ArenaOptions.Atomic(migrationFile, Json.Serialize(new {
            previous = source, target = cleanPath, version = "0.39.79"
        }));
        Directory.Move(source, cleanPath);
        // The identity file has moved too, so its "target" entry is rewritten to the new location.
        identity = Path.Combine(cleanPath, "arena-installation3888.json");
        if (File.Exists(identity)) {
            var value = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(identity));
            if (value != null) {
                value["target"] = cleanPath;
                ArenaOptions.Atomic(identity, Json.Serialize(value));
            }
        }
        return cleanPath;
    }

    /// <summary>
    /// Returns the path of the prepared copy and records it as "gamePath" in launcher-config.json.
    /// On the next call that saved path already ends in Folder, so the copy step is skipped.
    /// </summary>
    public static string Prepare(string launcherDir, string baseGame = null) {
        if (ArenaCompatibility.IsGameRunning())
            throw new IOException("Ferme Skyrim avant de préparer sa copie Pelraren.");
        string configPath = Path.Combine(launcherDir, "launcher-config.json");
        Plain(configPath);
        Dictionary<string, object> values = File.Exists(configPath) ? Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(configPath)) : new Dictionary<string, object>();
        if (values == null) throw new IOException("Configuration Pelraren invalide, fichier conservé.");
        object saved;
        string savedPath = values.TryGetValue("gamePath", out saved) ? saved as string : null;
        // Source priority is the explicit argument, then the saved "gamePath", then
        // ArenaCompatibility.SelectedRoot.
        string source = !String.IsNullOrWhiteSpace(baseGame) ? baseGame : !String.IsNullOrWhiteSpace(savedPath) ? savedPath : ArenaCompatibility.SelectedRoot(launcherDir);
        if (String.IsNullOrWhiteSpace(source)) throw new IOException("Skyrim est introuvable. Installe-le avec Steam avant de démarrer Pelraren.");
        source = Path.GetFullPath(source).TrimEnd('\\');
        Plain(source);
        source = MigrateManagedFolder(source);
        // When the source is already the copy, only its exe is checked and the copy is reused in
        // place.
        bool prepared = String.Equals(Path.GetFileName(source), Folder, StringComparison.OrdinalIgnoreCase);
        if (prepared && !File.Exists(Path.Combine(source, "SkyrimSE.exe")))
            throw new IOException("La copie Pelraren ne contient plus SkyrimSE.exe. Sélectionne le Skyrim d’origine dans launcher-config.json pour la reconstruire.");
        string target = prepared ? source : Path.Combine(Path.GetDirectoryName(source), Folder);
        Plain(target);
        if (!prepared) {
            if (!File.Exists(Path.Combine(source, "SkyrimSE.exe")) || !Directory.Exists(Path.Combine(source, "Data")))
                throw new IOException("Dossier Skyrim introuvable : " + source);
            if (Inside(target, source) || Inside(source, target)) throw new IOException("La copie Pelraren doit être à côté du jeu d’origine.");
            string record = Path.Combine(target, "arena-installation3888.json");
            Plain(record);
            bool official = File.Exists(record) || File.Exists(Path.Combine(target, "Data", "Platform", "Distribution", "arena-client-patch.json"));
            // A non-empty target folder is accepted only if it carries one of the identity files.
            // This keeps unknown content from being mixed into the copy.
            if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any() && !official)
                throw new IOException("Le dossier Pelraren existe déjà sans identification Pelraren. Son contenu a été conservé : " + target);
            if (File.Exists(record)) {
                var recorded = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(record));
                object previous;
                // The recorded "source" must match this source, so two different originals never
                // share one copy.
                if (recorded == null || !recorded.TryGetValue("source", out previous) || !Same(Convert.ToString(previous), source))
                    throw new IOException("Une autre copie utilise déjà ce dossier Pelraren.");
            }
            if (Progress != null) Progress(0, 0, "Inventaire des fichiers du jeu…");
            // Lists only the top-level files of the root and of Data, keeping those BaseFile
            // accepts. source.Length + 1 removes the source path and its backslash to give the
            // relative name.
            string[] files = Directory.GetFiles(source)
                .Concat(Directory.GetFiles(Path.Combine(source, "Data")))
                .Where(f => BaseFile(f.Substring(source.Length + 1)))
                .ToArray();
            long needed = 0;
            foreach (string file in files) {
                Plain(file);
                string destination = Path.Combine(target, file.Substring(source.Length + 1));
                Plain(destination);
                // Only files missing from the target count toward the space needed, so a resumed
                // copy asks for less.
                if (!File.Exists(destination)) needed += new FileInfo(file).Length;
            }
            // Requires 512 MiB of spare space on top of the bytes needed; 10 GiB needed means 10.5
            // GiB must be free. The message rounds the need up to whole GiB.
            if (new DriveInfo(Path.GetPathRoot(target)).AvailableFreeSpace < needed + 512L * 1024 * 1024)
                throw new IOException("Espace insuffisant pour la copie Pelraren : environ " + Math.Ceiling(needed / 1073741824.0) + " Go nécessaires.");
            Directory.CreateDirectory(target);
            Directory.CreateDirectory(Path.Combine(target, "Data"));
            // The record is written before any copying, so if the copy is interrupted the
            // half-filled target is still recognized as this copy on the next run.
            ArenaOptions.Atomic(record, Json.Serialize(new { source, target, version = "0.39.27" }));
            // The total includes files that already exist; those are added to copied without being
            // read, so the progress bar starts where the last run stopped.
            long copied = 0, total = files.Sum(f => new FileInfo(f).Length);
            foreach (string file in files) {
                // The running-game check happens before each file, so a copy stops between files,
                // never partway through one.
                if (ArenaCompatibility.IsGameRunning()) throw new IOException("Skyrim a été lancé. Ferme-le puis relance Pelraren pour reprendre la copie.");
                string destination = Path.Combine(target, file.Substring(source.Length + 1));
                Plain(destination);
                long fileSize = new FileInfo(file).Length;
                // Each file is written to a .arena-copy.tmp file and renamed only after its hash
                // matches the original. A destination that exists is therefore always complete,
                // and existing files are skipped.
                if (!File.Exists(destination)) {
                    string temporary = destination + ".arena-copy.tmp";
                    Plain(temporary);
                    using (var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) {
                        byte[] buffer = new byte[1024 * 1024];
                        long partial = 0; int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                            output.Write(buffer, 0, read);
                            partial += read;
                            if (Progress != null) Progress(copied + partial, total, Path.GetFileName(file));
                        }
                        if (Progress != null) Progress(0, 0, "Finalisation de la copie · " + Path.GetFileName(file));
                        // Flush(true) pushes the data to disk before the hash reads the temporary
                        // file back.
                        output.Flush(true);
                    }
                    if (Progress != null) Progress(0, 0, "Vérification du fichier copié · " + Path.GetFileName(file));
                    if (Hash(temporary) != Hash(file)) throw new IOException("La vérification de la copie a échoué : " + Path.GetFileName(file));
                    File.Move(temporary, destination);
                }
                copied += fileSize;
                if (Progress != null) Progress(copied, total, Path.GetFileName(file));
            }
        }
        Plain(target);
        Directory.CreateDirectory(target);
        Directory.CreateDirectory(Path.Combine(target, "Data"));
        if (Progress != null) Progress(0, 0, "Préparation du profil Pelraren…");
        PrepareProfile(target);
        values["gamePath"] = target;
        values["arenaGameFolder3864"] = true;
        if (!prepared) values["arenaBaseGame3888"] = source;
        // The config is backed up only once, on the first run where it exists, and later runs
        // never overwrite that backup.
        if (!File.Exists(configPath + ".before-isolation3888.bak") && File.Exists(configPath)) File.Copy(configPath, configPath + ".before-isolation3888.bak");
        ArenaOptions.Atomic(configPath, Json.Serialize(values) + Environment.NewLine);
        return target;
    }

    /// <summary>
    /// Creates the profile folders and any missing ini or plugins files without touching files that
    /// already exist. The marker file in the game copy is rewritten on every call.
    /// </summary>
    internal static void PrepareProfile(string game) {
        string profile = Path.Combine(Documents, "ArenaCfg", "Skyrim Special Edition");
        string mods = Path.Combine(Local, LegacyFolder);
        Plain(profile);
        Plain(mods);
        Directory.CreateDirectory(profile);
        Directory.CreateDirectory(Path.Combine(profile, "Saves"));
        Directory.CreateDirectory(Path.Combine(profile, "SKSE"));
        Directory.CreateDirectory(mods);
        foreach (string name in new[] { "Skyrim.ini", "SkyrimPrefs.ini", "SkyrimCustom.ini" }) {
            string path = Path.Combine(profile, name);
            Plain(path);
            if (!File.Exists(path)) {
                string text = name == "SkyrimPrefs.ini" ? "[Display]\r\nbBorderless=1\r\nbFull Screen=0\r\n[Launcher]\r\nbEnableFileSelection=1\r\n" : "[General]\r\nsLanguage=FRENCH\r\nsLocalSavePath=Saves\\\r\n";
                // Skyrim.ini is copied from the game's Skyrim_Default.ini when present. Otherwise
                // the general text is written, and SkyrimPrefs.ini gets the display text.
                if (name == "Skyrim.ini" && File.Exists(Path.Combine(game, "Skyrim_Default.ini"))) File.Copy(Path.Combine(game, "Skyrim_Default.ini"), path);
                else File.WriteAllText(path, text, new UTF8Encoding(false));
            }
        }
        string plugins = Path.Combine(mods, "plugins.txt");
        Plain(plugins);
        if (!File.Exists(plugins)) File.WriteAllText(plugins, "# Profil Pelraren indépendant\r\n", new UTF8Encoding(false));
        ArenaCompatibility.EnableTextiles(plugins);
        string marker = Path.Combine(game, "Arena-Installation.txt");
        File.WriteAllText(marker, "Copie réservée à Pelraren.\r\nLes fichiers du jeu solo ne sont pas modifiés par cette installation.\r\nRéglages et sauvegardes Pelraren : " + profile + "\r\nListe des mods Pelraren : " + mods + "\r\n", new UTF8Encoding(false));
    }

    public static void PrepareWithProgress(string dir) {
        // Hands the default source picker and a callback that runs Prepare to
        // ArenaLauncherView.PrepareInstallation.
        ArenaLauncherView.PrepareInstallation(dir, ArenaCompatibility.SelectedRoot, delegate(string folder, string source) {
            Prepare(folder, source);
        }, true);
    }
}

internal sealed class ArenaJournal : Form {
    /// <summary>
    /// These defaults stay in use until ApplyManifest accepts a newer manifest.
    /// </summary>
    public static string Version = "0.39.79";
    public static string[] Notes = new[] {
        "Création : ressources corrigées et aperçu natif du personnage derrière l’interface Pelraren.",
        "Choix du visage, menus déroulants et identité RP conservés.",
        "Launcher : retrait du bouton Associer à Steam."
    };
    internal bool MarkOnly;
    /// <summary>
    /// Replaces Version and Notes only when the whole manifest is valid, and returns false on any
    /// failure or exception. Nothing is changed unless it succeeds.
    /// </summary>
    internal static bool ApplyManifest(string json) {
        try {
            Dictionary<string, object> manifest = new JavaScriptSerializer { MaxJsonLength = 262144 }.Deserialize<Dictionary<string, object>>(json);
            object rawVersion, rawNotes;
            if (manifest == null || !manifest.TryGetValue("version", out rawVersion) || !(rawVersion is string) ||
                !manifest.TryGetValue("notes", out rawNotes) || !(rawNotes is System.Collections.IEnumerable) || rawNotes is string) return false;
            System.Version candidate;
            // Anything after the first '-' is dropped before parsing, so "0.40.1-beta" becomes
            // 0.40.1. The major number must be 0 and the minor at least 39, and the candidate must
            // not be older than the current Version.
            string versionText = ((string)rawVersion).Split('-')[0];
            if (!System.Version.TryParse(versionText, out candidate) || candidate.Major != 0 || candidate.Minor < 39) return false;
            System.Version current;
            if (System.Version.TryParse(Version, out current) && candidate < current) return false;
            List<string> notes = new List<string>();
            foreach (object item in (System.Collections.IEnumerable)rawNotes) {
                // Every note must be a non-blank string of at most 2000 characters, and the count
                // check before adding caps the list at 200. One bad item rejects the whole
                // manifest.
                if (!(item is string) || String.IsNullOrWhiteSpace((string)item) || ((string)item).Length > 2000 || notes.Count >= 200) return false;
                notes.Add((string)item);
            }
            if (notes.Count == 0) return false;
            Notes = notes.ToArray();
            Version = versionText;
            return true;
        } catch { return false; }
    }
    internal ArenaJournal(bool mark = false) {
        MarkOnly = mark;
        TopLevel = false; FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.None; BackColor = Color.FromArgb(13, 22, 29); DoubleBuffered = true;
    }
    /// <summary>
    /// Builds a rounded rectangle whose corner arcs have a diameter of min(16, w, h). With w=100
    /// and h=10 the diameter is 10, so the ends are full half circles. Invalid or non-positive
    /// sizes return an empty path.
    /// </summary>
    internal static GraphicsPath Pill(float x, float y, float w, float h) {
        GraphicsPath path = new GraphicsPath();
        if (Single.IsNaN(x) || Single.IsNaN(y) || Single.IsNaN(w) || Single.IsNaN(h) || Single.IsInfinity(x) || Single.IsInfinity(y) || Single.IsInfinity(w) || Single.IsInfinity(h) || w <= 0 || h <= 0) return path;
        float r = Math.Min(16, Math.Min(w, h));
        path.AddArc(x, y, r, r, 180, 90);
        path.AddArc(x + w - r, y, r, r, 270, 90);
        path.AddArc(x + w - r, y + h - r, r, r, 0, 90);
        path.AddArc(x, y + h - r, r, r, 90, 90);
        path.CloseFigure();
        return path;
    }
    protected override void OnResize(EventArgs e) {
        base.OnResize(e);
        // In mark mode the window region is the outer pill minus a pill inset by 1, leaving only a
        // one-pixel outline visible. The old region is disposed only after the new one is
        // assigned.
        if (!MarkOnly || Width < 8 || Height < 8) return;
        using (GraphicsPath outer = Pill(0, 0, Width, Height))
        using (GraphicsPath inner = Pill(1, 1, Width - 2, Height - 2)) {
            Region next = new Region(outer); next.Exclude(inner);
            Region previous = Region; Region = next; if (previous != null) previous.Dispose();
        }
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        if (MarkOnly) { g.Clear(Color.FromArgb(61, 81, 91)); return; }
        // Drawing uses a 392-unit-wide design space. Each note takes 86 units from y=12, with a
        // number such as "01" and text wrapped and clipped to a 325×72 box.
        float scale = Width / 392f;
        g.ScaleTransform(scale, scale);
        using (SolidBrush title = new SolidBrush(Color.FromArgb(222, 231, 236)))
        using (SolidBrush muted = new SolidBrush(Color.FromArgb(137, 163, 180)))
        using (Font body = new Font("Segoe UI", 10))
        using (Font number = new Font("Georgia", 9)) {
            float y = 12;
            for (int i = 0; i < Notes.Length; i++) {
                Rune(g, 9, y + 8, 4);
                g.DrawString((i + 1).ToString("00"), number, muted, 23, y);
                RectangleF box = new RectangleF(52, y, 325, 72);
                g.DrawString(Notes[i], body, title, box);
                y += 86;
            }
        }
    }
    /// <summary>
    /// Draws a diamond 0.65·size wide with a vertical line running 3 units past its top and bottom
    /// points.
    /// </summary>
    private static void Rune(Graphics g, float x, float y, float size) {
        using (Pen pen = new Pen(Color.FromArgb(177, 199, 213), 1)) {
            g.DrawPolygon(pen, new[] { new PointF(x, y - size), new PointF(x + size * .65f, y), new PointF(x, y + size), new PointF(x - size * .65f, y) });
            g.DrawLine(pen, x, y - size - 3, x, y + size + 3);
        }
    }
}

internal sealed class ArenaChrome : Form {
    readonly bool header;
    static GraphicsPath HeaderText(bool subtitle) {
        GraphicsPath p = new GraphicsPath();
        using (FontFamily family = new FontFamily("Segoe UI")) {
            p.AddString(subtitle ? "Bordeciel · Votre histoire commence ici" : "PELRAREN ROLEPLAY", family,
                subtitle ? 0 : 1, subtitle ? 10.0f : 12.0f, new PointF(72, subtitle ? 31 : 13), StringFormat.GenericDefault);
        }
        return p;
    }
    internal string ServerCaption = "SERVEUR DE TEST";
    internal ArenaChrome(bool isHeader) {
        header = isHeader; TopLevel = false; FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false;
        // Disabled, so the form takes no mouse input and only shows its drawing.
        AutoScaleMode = AutoScaleMode.None; BackColor = Color.FromArgb(7, 14, 20); DoubleBuffered = true; Enabled = false;
    }
    protected override void OnResize(EventArgs e) {
        base.OnResize(e);
        if (Width < 8 || Height < 8) return;
        // Rectangles are given in a design space 1030 units wide for the header or 430 for the
        // footer, then multiplied by Width over that size. Only the union of these rectangles is
        // visible, and the old region is disposed after the swap.
        float s = Width / (header ? 1030f : 430f);
        Region region = new Region(); region.MakeEmpty();
        Action<float, float, float, float> add = delegate(float x, float y, float w, float h) {
            region.Union(new RectangleF(x * s, y * s, w * s, h * s));
        };
        if (header) { add(60, 0, 420, 58); add(582, 0, 216, 58); add(864, 18, 3, 24); }
        else { add(0, 7, 24, 24); add(142, 7, 24, 24); add(293, 7, 27, 24); add(140, 9, 3, 17); add(287, 9, 3, 17); }
        Region previous = Region; Region = region; if (previous != null) previous.Dispose();
    }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        // Paints in the same design units as the region in OnResize, so the shapes drawn here fall
        // inside the visible rectangles.
        float s = Width / (header ? 1030f : 430f); g.ScaleTransform(s, s);
        if (header) {
            g.Clear(BackColor);
            using (Font bold = new Font("Segoe UI", 9, FontStyle.Bold), regular = new Font("Segoe UI", 7.5f))
            using (SolidBrush title = new SolidBrush(Color.FromArgb(197, 210, 218)), sub = new SolidBrush(Color.FromArgb(124, 145, 156))) {
                using (Pen line = new Pen(Color.FromArgb(35, 49, 60))) {
                using (GraphicsPath titlePath = HeaderText(false)) g.FillPath(title, titlePath);
                using (GraphicsPath subtitlePath = HeaderText(true)) g.FillPath(sub, subtitlePath);
                using (StringFormat right = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(ServerCaption, regular, sub, new RectangleF(582, 0, 216, 57), right);
                g.DrawLine(line, 585, 18, 585, 41); g.DrawLine(line, 865, 18, 865, 41); g.DrawLine(line, 0, 57, 1030, 57);
                }
            }
            return;
        }
        g.Clear(Color.FromArgb(12, 21, 28));
        using (Pen divider = new Pen(Color.FromArgb(47, 65, 75)))
        using (Pen icon = new Pen(Color.FromArgb(136, 160, 174), 1.3f)) {
            g.DrawLine(divider, 0, 0, 430, 0); g.DrawLine(divider, 141, 9, 141, 25); g.DrawLine(divider, 288, 9, 288, 25);
            g.DrawPolygon(icon, new[] { new PointF(7, 10), new PointF(18, 10), new PointF(18, 18), new PointF(12.5f, 24), new PointF(7, 18) });
            g.DrawArc(icon, 147, 10, 14, 14, 180, 180); g.DrawLine(icon, 147, 17, 147, 22); g.DrawLine(icon, 161, 17, 161, 22); g.DrawLine(icon, 157, 24, 161, 22);
            g.DrawEllipse(icon, 304, 10, 7, 7); g.DrawArc(icon, 300, 18, 15, 11, 180, 180);
        }
    }
}
internal sealed class PelrarenBrand : Form {
    readonly Image logo;
    internal PelrarenBrand(string directory) {
        TopLevel = false; FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.None; DoubleBuffered = true; Enabled = false;
        BackColor = Color.FromArgb(7, 14, 20);
        string path = System.IO.Path.Combine(directory, "pelraren-logo.png");
        // The image is copied into a new Bitmap and the loaded one is disposed, so the file is not
        // kept open. If the file is missing, logo stays null and only the background is painted.
        if (File.Exists(path)) using (Image image = Image.FromFile(path)) logo = new Bitmap(image);
    }
    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.Clear(BackColor); if (logo == null) return;
        e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        // Fits the logo inside the form with 18 and 8 pixels of total margin and centres it. A
        // 200×100 logo on a 218×58 form gives scale min(1, 0.5) = 0.5, so it is drawn at 100×50
        // from (59, 4).
        float scale = Math.Min((Width - 18f) / logo.Width, (Height - 8f) / logo.Height);
        float w = logo.Width * scale, h = logo.Height * scale;
        e.Graphics.DrawImage(logo, (Width - w) / 2, (Height - h) / 2, w, h);
    }
    /// <summary>
    /// The form owns the copied bitmap, so it releases it when disposed.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing && logo != null) logo.Dispose(); base.Dispose(disposing); }
}
