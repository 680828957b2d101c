using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// The settings panel behind the ⚙ button, and the reading and atomic writing of the launcher's
/// JSON files that the other parts share.
/// </summary>
internal sealed class ArenaOptions : Form {
    internal sealed class SlateButton : Button {
        internal SlateButton() {
            FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0;
            BackColor = Color.FromArgb(31, 51, 64); ForeColor = Color.FromArgb(216, 229, 237);
            Font = new Font("Segoe UI", 9, FontStyle.Bold); Cursor = Cursors.Hand;
        }
    }

    readonly string directory;
    readonly Action closeLauncher;

    /// <summary>
    /// Returns an empty dictionary when the file does not exist; a file that parses to null is
    /// refused and left as it is.
    /// </summary>
    internal static Dictionary<string, object> Read(string path) {
        if (!File.Exists(path)) return new Dictionary<string, object>();
        Dictionary<string, object> values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
        if (values == null) throw new IOException("Configuration Pelraren invalide, fichier conservé.");
        return values;
    }

    /// <summary>
    /// The game's server named by authBaseUrl in the launcher-config.json of the folder: an
    /// absolute http or https address, else https://auth.example, also when the file cannot be read.
    /// </summary>
    internal static Uri AuthBase(string dir) {
        try {
            object authBase; Uri authUri;
            if (Read(Path.Combine(dir, "launcher-config.json")).TryGetValue("authBaseUrl", out authBase)
                && Uri.TryCreate(Convert.ToString(authBase), UriKind.Absolute, out authUri)
                && (authUri.Scheme == "http" || authUri.Scheme == "https"))
                return authUri;
        }
        catch {}
        return new Uri("https://auth.example");
    }

    /// <summary>
    /// Writes the text to a unique temporary file beside the target, flushed to disk, then swaps it
    /// in, so an interruption never leaves a half-written file. The finally removes the temporary
    /// file if the swap did not happen.
    /// </summary>
    internal static void Atomic(string path, string text) {
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                byte[] bytes = new UTF8Encoding(false).GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    internal ArenaOptions(string dir, Action close) {
        directory = dir; closeLauncher = close;
        TopLevel = false; FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.None; BackColor = Color.FromArgb(13, 22, 29); DoubleBuffered = true;
        Dictionary<string, object> values = Read(Path.Combine(dir, "launcher-config.json"));
        object game, original;
        values.TryGetValue("gamePath", out game);
        values.TryGetValue("arenaBaseGame3888", out original);
        Controls.Add(Line("RÉGLAGES PELRAREN", 72, 36, 13, Color.FromArgb(213, 191, 150)));
        Controls.Add(Line("Copie Pelraren : " + Convert.ToString(game), 72, 84, 10, Color.FromArgb(222, 231, 236)));
        Controls.Add(Line("Skyrim d’origine : " + Convert.ToString(original), 72, 114, 10, Color.FromArgb(137, 163, 180)));
        SlateButton change = new SlateButton { Text = "CHANGER DE DOSSIER SKYRIM", Bounds = new Rectangle(72, 164, 260, 38) };
        SlateButton done = new SlateButton { Text = "FERMER", Bounds = new Rectangle(344, 164, 140, 38) };
        change.Click += delegate {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Choisis ton dossier Skyrim d’origine. Pelraren en créera une copie à côté.", ShowNewFolderButton = false }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string refused = ChangeGame(dialog.SelectedPath);
                if (refused != null) MessageBox.Show(refused, "Pelraren");
            }
        };
        done.Click += delegate { Close(); };
        Controls.Add(change); Controls.Add(done);
    }

    static Label Line(string text, int x, int y, float size, Color color) {
        return new Label { Text = text, AutoSize = false, Bounds = new Rectangle(x, y, 1100, (int)(size * 2.4f)), Font = new Font("Segoe UI", size), ForeColor = color, BackColor = Color.Transparent };
    }

    /// <summary>
    /// Saves a folder holding SkyrimSE.exe as gamePath, every other key kept, then closes the
    /// launcher so the next start prepares the copy from it. Returns the refusal message for any
    /// other folder, with nothing written.
    /// </summary>
    internal string ChangeGame(string folder) {
        if (String.IsNullOrWhiteSpace(folder) || !File.Exists(Path.Combine(folder, "SkyrimSE.exe"))) return "Dossier Skyrim introuvable : " + folder;
        string path = Path.Combine(directory, "launcher-config.json");
        Dictionary<string, object> values = Read(path);
        values["gamePath"] = Path.GetFullPath(folder);
        Atomic(path, new JavaScriptSerializer().Serialize(values) + Environment.NewLine);
        closeLauncher();
        return null;
    }
}
