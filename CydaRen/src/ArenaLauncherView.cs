/*
 * Renders a launcher panel drawn on a 1280-unit-wide design canvas and scaled to whatever width it
 * is given, with three pages, two server buttons and a drifting firefly animation. A 50 ms timer
 * advances the animation, checks once a second for maintenance processes in the current session,
 * and repaints. When connect is true, a 15 s timer polls the server health endpoint and, at most
 * once a minute, fetches a client manifest that ArenaJournal applies as update notes. LayoutView
 * places the child buttons and cuts holes in the control's Region from the page, selected server,
 * maintenance and preparing state, so every change to that state is followed by a LayoutView call.
 * PrepareInstallation hosts the same view in a modal window while a background worker runs the
 * supplied locate and prepare callbacks, passing their progress back through a locked snapshot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.IO;
using System.Runtime.ExceptionServices;

internal sealed class ArenaLauncherView : Form
    {
        /// <summary>
        /// True only for a view created by PrepareInstallation; it hides the server buttons, skips
        /// the maintenance process scan and makes the play page draw the progress card.
        /// </summary>
        private bool preparing;
        /// <summary>
        /// Byte counts copied from the installation progress snapshot by PrepareInstallation's
        /// timer; a total of zero or less switches DrawPreparation to the indeterminate sliding
        /// bar.
        /// </summary>
        private long preparationDone;
        private long preparationTotal;
        private string preparationText = "Recherche du dossier Skyrim…";
        private readonly Stopwatch preparationWatch = new Stopwatch();
        internal event EventHandler ServerStatusChanged;
        /// <summary>
        /// The official server gets a fixed caption; any other selection combines the server label,
        /// a line break and the latest status text from RefreshServer.
        /// </summary>
        internal string HeaderCaption { get { return selectedServer == "official" ? "OFFICIEL · DÉCONNECTÉ" : "SERVEUR DE TEST\n" + serverText; } }
        internal string SelectedServer { get { return selectedServer; } }
        /// <summary>
        /// True only on page 0 with the development server selected.
        /// </summary>
        internal bool IsPlayScreen { get { return page == 0 && selectedServer == "development"; } }
        internal event EventHandler PageChanged;
        private readonly Image background;
        private readonly System.Windows.Forms.Timer fireflies = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer statusTimer = new System.Windows.Forms.Timer();
        private readonly HttpClient http = new HttpClient();
        private readonly string directory;
        private readonly string healthUrl;
        /// <summary>
        /// Animation clock fed to DrawFireflies; it grows by 0.05 on each 50 ms tick, so it
        /// advances by about one unit per second.
        /// </summary>
        private float phase;
        private int page;
        /// <summary>
        /// Guards against overlapping health requests when a timer tick arrives before the previous
        /// request has finished.
        /// </summary>
        private bool fetching;
        private bool maintenance;
        private bool fetchingNews;
        /// <summary>
        /// Earliest time the next manifest request may start; RefreshNews sets it before
        /// requesting, so a failed fetch also waits a full minute.
        /// </summary>
        private DateTime newsCheck;
        /// <summary>
        /// Next time the fireflies tick may scan processes, keeping the process enumeration to
        /// about once per second.
        /// </summary>
        private DateTime processCheck;
        private string selectedServer = "development";
        private readonly NavButton development = new NavButton();
        private readonly NavButton official = new NavButton();
        private readonly NavButton unavailable = new NavButton();
        private string serverText = "Connexion au serveur…";
        private bool online;
        private readonly NavButton readNews = new NavButton();
        private readonly NavButton previousNews = new NavButton();
        private readonly NavButton nextNews = new NavButton();
        private int newsPage;
        /// <summary>
        /// One piece of a note placed on a news page: Number is the note's 1-based index, Y is its
        /// offset from the top of the reading area and Height is the measured height plus one.
        /// </summary>
        internal sealed class NewsLine
        {
            internal int Number;
            internal string Text;
            internal float Y;
            internal float Height;
        }
        private readonly NavButton[] tabs = new NavButton[3];
        private readonly NavButton verify = new NavButton();
        private readonly NavButton log = new NavButton();
        /// <summary>
        /// Receives fixed coordinate pairs from the repair buttons through Forward; when no handler
        /// is set, those clicks do nothing.
        /// </summary>
        internal Action<int, int> NativeClick;
        /// <summary>
        /// Process names that MaintenanceRunning looks for in the current Windows session.
        /// </summary>
        internal static readonly string[] MaintenanceProcessNames = { "PelrarenMaintenance", "PelrarenMaintenanceCore", "ArenaMaintenance", "ArenaMaintenanceCore" };

        internal ArenaLauncherView(string dir, bool connect = true)
        {
            // Adds TLS 1.2 to the process-wide protocol set used by HttpClient on the .NET
            // Framework, leaving any protocols already enabled in place.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            directory = dir;
            // A non-top-level form with no border can be placed inside another control as a child,
            // which is how PrepareInstallation uses it.
            TopLevel = false;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            BackColor = Color.FromArgb(8, 15, 21);
            string imagePath = Path.Combine(dir, "pelraren-background.jpg");
            if (File.Exists(imagePath))
                using (var loaded = Image.FromFile(imagePath))
                    background = new Bitmap(loaded);
            // Because the path starts with a slash, it replaces any path in the base address, so
            // the endpoint always sits at the root of the auth host.
            healthUrl = new Uri(ArenaOptions.AuthBase(dir), "/health").AbsoluteUri;
            http.Timeout = TimeSpan.FromSeconds(5);
            string[] names = { "JOUER", "TUTORIEL", "ACTUALITÉS" };
            for (int index = 0; index < 3; index++)
            {
                // Each lambda needs its own copy of the loop index; otherwise every tab would
                // capture the final value of index.
                int captured = index;
                var tab = tabs[index] = new NavButton { Text = names[index], Kind = "tab" };
                tab.Click += (s, e) => ShowPage(captured);
                Controls.Add(tab);
            }
            development.Text = "SERVEUR DE TEST";
            official.Text = "OFFICIEL · DÉCONNECTÉ";
            unavailable.Text = "SERVEUR OFFICIEL DÉCONNECTÉ";
            unavailable.Enabled = false;
            development.Kind = official.Kind = "server";
            official.Detail = "Ouverture à venir";
            development.Detail = "Connexion en cours…";
            development.AccessibleName = "Sélectionner le serveur de test";
            official.AccessibleName = "Serveur officiel, déconnecté";
            unavailable.AccessibleName = "Jouer indisponible : le serveur officiel n’est pas encore ouvert";
            development.Click += (s, e) => SelectServer("development");
            official.Click += (s, e) => SelectServer("official");
            Controls.Add(development);
            Controls.Add(official);
            Controls.Add(unavailable);
            verify.Text = "VÉRIFIER LES FICHIERS";
            log.Text = "JOURNAL DE RÉPARATION";
            // Both repair links pass fixed coordinates to Forward, which hands them to the host
            // through NativeClick.
            verify.Click += (s, e) => Forward(950, 697);
            log.Click += (s, e) => Forward(1120, 697);
            Controls.Add(verify); Controls.Add(log);
            verify.Kind = log.Kind = "link";
            readNews.Text = "TOUTES LES NOUVEAUTÉS  →";
            readNews.AccessibleName = "Lire toutes les nouveautés";
            readNews.Click += (s, e) => ShowPage(2);
            Controls.Add(readNews);
            previousNews.Text = "← PRÉCÉDENT";
            nextNews.Text = "SUIVANT →";
            // Previous stops at page 0, but Next increments without an upper bound; DrawNews
            // clamps newsPage to the real page count on the next paint.
            previousNews.Click += (s, e) => { newsPage = Math.Max(0, newsPage - 1); Invalidate(); };
            nextNews.Click += (s, e) => { newsPage++; Invalidate(); };
            Controls.Add(previousNews); Controls.Add(nextNews);
            fireflies.Interval = 50;
            fireflies.Tick += (s, e) =>
            {
                // A hidden view skips animation, process checks and repaints entirely.
                if (!Visible) return;
                phase += .05f;
                if (DateTime.UtcNow >= processCheck)
                {
                    processCheck = DateTime.UtcNow.AddSeconds(1);
                    // While preparing, running is forced to false, so the maintenance layout never
                    // replaces the progress card.
                    bool running = !preparing && MaintenanceRunning();
                    // Layout is rebuilt only when the maintenance state actually flips, because
                    // LayoutView replaces the Region each time.
                    if (running != maintenance) { maintenance = running; LayoutView(); }
                }
                Invalidate();
            };
            fireflies.Start();
            statusTimer.Interval = 15000;
            statusTimer.Tick += (s, e) => { RefreshServer(); RefreshNews(); };
            // With connect false, neither the timer nor the first fetch starts, so the status
            // keeps its initial connecting text and the notes stay as ArenaJournal already holds
            // them.
            if (connect) statusTimer.Start();
            if (connect)
            {
                // BeginInvoke queues the first refresh until after handle creation completes, so
                // the async continuations return to the UI thread instead of waiting 15 s for the
                // first timer tick.
                HandleCreated += (s, e) => BeginInvoke(new Action(() => { RefreshServer(); RefreshNews(); }));
            }
        }

        /// <summary>
        /// Switching pages resets the news page, re-lays the buttons, notifies PageChanged
        /// listeners and repaints.
        /// </summary>
        internal void ShowPage(int index) { page = index; newsPage = 0; LayoutView(); var handler = PageChanged; if (handler != null) handler(this, EventArgs.Empty); Invalidate(); }
        internal void SelectServer(string id)
        {
            // Unknown ids are ignored without raising PageChanged, so selectedServer only ever
            // holds one of the two ids.
            if (id != "development" && id != "official") return;
            selectedServer = id; LayoutView();
            var handler = PageChanged; if (handler != null) handler(this, EventArgs.Empty);
            Invalidate();
        }
        /// <summary>
        /// Returns true when any listed process is still running in the same session as this
        /// launcher, so instances started by other logged-in users do not count.
        /// </summary>
        private bool MaintenanceRunning()
        {
            int session;
            using (var current = Process.GetCurrentProcess()) session = current.SessionId;
            foreach (string name in MaintenanceProcessNames)
                foreach (var process in Process.GetProcessesByName(name))
                    using (process) { try { if (!process.HasExited && process.SessionId == session) return true; } catch {} }
            return false;
        }

        /// <summary>
        /// The server counts as connected only when both "ok" and "gameOnline" are JSON booleans
        /// set to true. For example, {"ok":true,"gameOnline":true,"playersOnline":12} yields "12 /
        /// 300 …" with connected true. A missing, negative or non-integer player count gives the
        /// online text without a number.
        /// </summary>
        internal static string ReadServerStatus(string json, out bool connected)
        {
            var value = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            // A null deserialization result, or a key holding anything other than a boolean,
            // leaves connected false.
            connected = value != null && value.ContainsKey("ok") && value["ok"] is bool && (bool)value["ok"]
                && value.ContainsKey("gameOnline") && value["gameOnline"] is bool && (bool)value["gameOnline"];
            object online;
            if (!connected) return "Serveur hors ligne";
            if (!value.TryGetValue("playersOnline", out online) || !(online is int) || (int)online < 0)
                return "En ligne · effectif indisponible";
            return (int)online + " / 300 joueurs · En ligne";
        }

        /// <summary>
        /// Runs on the UI thread from the timer or BeginInvoke, and the await resumes there. Any
        /// failure, including the 5 s timeout or malformed JSON, turns into the unavailable
        /// message. The finally block pushes the result to the development button and raises
        /// ServerStatusChanged.
        /// </summary>
        private async void RefreshServer()
        {
            if (fetching || IsDisposed) return;
            fetching = true;
            try
            {
                string response = await http.GetStringAsync(healthUrl);
                // A return here still runs finally, but the disposed check there skips every UI
                // update.
                if (IsDisposed) return;
                serverText = ReadServerStatus(response, out online);
            }
            catch
            {
                if (IsDisposed) return;
                online = false;
                serverText = "Connexion au serveur indisponible";
            }
            finally
            {
                fetching = false;
                if (!IsDisposed)
                {
                    development.Detail = serverText;
                    development.Online = online;
                    development.AccessibleDescription = serverText;
                    development.Invalidate();
                    var handler = ServerStatusChanged;
                    if (handler != null) handler(this, EventArgs.Empty);
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Called every 15 s with the health check, but newsCheck limits it to one request per
        /// minute. When ApplyManifest returns true, the news view resets to its first page. All
        /// errors are swallowed, so the current notes stay in place.
        /// </summary>
        private async void RefreshNews()
        {
            if (fetchingNews || IsDisposed || DateTime.UtcNow < newsCheck) return;
            fetchingNews = true;
            newsCheck = DateTime.UtcNow.AddMinutes(1);
            try
            {
                // The manifest address is resolved against the health URL; its absolute path
                // replaces /health on the same host.
                string manifest = await http.GetStringAsync(new Uri(new Uri(healthUrl), "/downloads/client-manifest.json"));
                if (!IsDisposed && ArenaJournal.ApplyManifest(manifest))
                {
                    newsPage = 0;
                    Invalidate();
                }
            }
            catch {}
            finally
            {
                fetchingNews = false;
            }
        }

        /// <summary>
        /// Owner-drawn button with three styles chosen by Kind: "server" draws a pill with a status
        /// dot, title and detail line; "tab" draws centred text with an underline when selected or
        /// hovered; "button" draws a filled pill behind centred text. Other Kind values, such as
        /// "link", get only centred text.
        /// </summary>
        internal sealed class NavButton : Button
        {
            /// <summary>
            /// Selected and Online are plain fields; setting them does not repaint, so callers call
            /// Invalidate afterwards, as LayoutView and RefreshServer do.
            /// </summary>
            internal bool Selected; internal bool Online;
            internal string Kind = "button"; internal string Detail = "";
            private bool hover;
            internal NavButton()
            {
                FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0;
                BackColor = Color.FromArgb(11, 23, 32);
                ForeColor = Color.FromArgb(189, 205, 214);
                Font = new Font("Segoe UI", 8f, FontStyle.Bold);
                Cursor = Cursors.Hand;
                MouseEnter += (s, e) => { hover = true; Invalidate(); };
                MouseLeave += (s, e) => { hover = false; Invalidate(); };
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                // Very small sizes draw nothing, which avoids negative rectangles from the fixed
                // insets below.
                if (Width < 5 || Height < 5) return;
                Graphics original = e.Graphics;
                original.SmoothingMode = SmoothingMode.AntiAlias;
                original.Clear(Color.FromArgb(12, 23, 31));
                // Layout values are written for a 72-pixel server button or a 38-pixel other
                // button and scaled by the real height. A server button laid out at 960 px view
                // width is 54 px tall, giving scale 0.75.
                float scale = Height / (Kind == "server" ? 72f : 38f);
                Color active = Color.FromArgb(240, 231, 209), passive = Color.FromArgb(148, 172, 186);
                if (Kind == "server")
                {
                    using (var pill = ArenaJournal.Pill(1, 1, Width - 3, Height - 3))
                    using (var fill = new SolidBrush(Selected ? Color.FromArgb(29, 47, 59)
                        : hover ? Color.FromArgb(22, 37, 47) : Color.FromArgb(13, 25, 34)))
                    using (var line = new Pen(Selected ? Color.FromArgb(127, 158, 173)
                        : Color.FromArgb(45, 65, 77)))
                    { original.FillPath(fill, pill); original.DrawPath(line, pill); }
                    using (var dot = new SolidBrush(Online ? Color.FromArgb(113, 212, 177) : Color.FromArgb(126, 140, 150)))
                        original.FillEllipse(dot, 14 * scale, 19 * scale, 6 * scale, 6 * scale);
                    using (var title = new Font("Segoe UI", 10 * scale, FontStyle.Bold, GraphicsUnit.Pixel))
                    using (var small = new Font("Segoe UI", 11 * scale, FontStyle.Regular, GraphicsUnit.Pixel))
                    {
                        // The title starts right of the dot and is brightened when selected; the
                        // detail line underneath holds the status text or a fixed note.
                        TextRenderer.DrawText(original, Text, title,
                            new Rectangle((int)(28 * scale), (int)(11 * scale), Width - (int)(36 * scale), (int)(24 * scale)),
                            Selected ? active : passive, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                        TextRenderer.DrawText(original, Detail, small,
                            new Rectangle((int)(14 * scale), (int)(38 * scale), Width - (int)(26 * scale), (int)(24 * scale)),
                            passive, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                    }
                }
                else
                {
                    // Only the "button" kind gets a filled background; a disabled one uses a
                    // darker fill.
                    if (Kind == "button")
                        using (var pill = ArenaJournal.Pill(1, 1, Width - 3, Height - 3))
                        using (var fill = new SolidBrush(Enabled
                            ? Color.FromArgb(31, 51, 64) : Color.FromArgb(20, 31, 40)))
                            original.FillPath(fill, pill);
                    // A selected tab gets a 2-pixel gold underline, and a hovered one gets a
                    // thinner muted line.
                    if (Kind == "tab" && (Selected || hover))
                        using (var pen = new Pen(Selected ? gold : passive, Selected ? 2 : 1))
                            original.DrawLine(pen, 15, Height - 2, Width - 15, Height - 2);
                    // Disabled buttons get a fixed grey that ignores hover and selection.
                    TextRenderer.DrawText(original, Text, Font, ClientRectangle,
                        Enabled ? (Selected || hover ? active : passive) : Color.FromArgb(114, 132, 143),
                        TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                // The focus rectangle is drawn inset by 5 pixels, and only on buttons large enough
                // to hold it.
                if (Focused && Width > 12 && Height > 12)
                    ControlPaint.DrawFocusRectangle(original, new Rectangle(5, 5, Width - 10, Height - 10), ForeColor, BackColor);
            }
        }
        private void Forward(int x, int y) { if (NativeClick != null) NativeClick(x, y); }
        protected override void Dispose(bool disposing)
        { if (disposing) { fireflies.Dispose(); statusTimer.Dispose(); http.Dispose(); if (background != null) background.Dispose(); } base.Dispose(disposing); }
        protected override void OnResize(EventArgs e)
        { base.OnResize(e); if (tabs[0] != null) LayoutView(); }
        private void LayoutView()
        {
            // Layout is skipped for a zero-sized view or before every tab exists, so it can be
            // called safely at any point after construction.
            if (Width <= 0 || Height <= 0 || Array.Exists(tabs, button => button == null)) return;
            // All positions are in 1280-wide design units multiplied by a; a 960 px wide view
            // gives a = 0.75, so the first tab sits at x = 54.
            float a = Width / 1280f;
            for (int index = 0; index < tabs.Length; index++)
            { tabs[index].SetBounds((int)((72 + index * 142) * a), (int)(22 * a), (int)(127 * a), (int)(38 * a)); tabs[index].Selected = page == index; tabs[index].Invalidate(); }
            // The server buttons appear only on the play page, outside maintenance and
            // preparation.
            development.Visible = official.Visible = page == 0 && !maintenance && !preparing;
            development.Selected = selectedServer == "development"; official.Selected = selectedServer == "official";
            development.SetBounds((int)(77 * a), (int)(333 * a), (int)(217 * a), (int)(72 * a));
            official.SetBounds((int)(304 * a), (int)(333 * a), (int)(221 * a), (int)(72 * a));
            development.Invalidate(); official.Invalidate();
            // The disabled notice shows in place of the play area when the official server is
            // selected.
            unavailable.Visible = page == 0 && !maintenance && !preparing && selectedServer == "official";
            unavailable.SetBounds((int)(76 * a), (int)(476 * a), (int)(452 * a), (int)(60 * a));
            readNews.Visible = page == 0; previousNews.Visible = nextNews.Visible = page == 2;
            readNews.SetBounds((int)(828 * a), (int)(508 * a), (int)(350 * a), (int)(35 * a));
            previousNews.SetBounds((int)(100 * a), (int)(548 * a), (int)(160 * a), (int)(36 * a));
            nextNews.SetBounds((int)(1018 * a), (int)(548 * a), (int)(160 * a), (int)(36 * a));
            verify.Visible = log.Visible = page == 0;
            verify.SetBounds((int)(819 * a), (int)(603 * a), (int)(180 * a), (int)(39 * a));
            log.SetBounds((int)(1009 * a), (int)(603 * a), (int)(192 * a), (int)(39 * a));
            // Excluded shapes are cut out of the control's Region, so this view neither paints nor
            // takes clicks there, and whatever the host places beneath shows through. That is the
            // play area for the development server and a larger block during maintenance.
            var clip = new Region(new Rectangle(0, 0, Width, Height));
            if (page == 0 && !preparing)
            {
                if (maintenance) clip.Exclude(new RectangleF(72 * a, 350 * a, 462 * a, 260 * a));
                else if (selectedServer == "development")
                {
                    using (var path = ArenaJournal.Pill(76 * a, 476 * a, 452 * a, 60 * a)) clip.Exclude(path);
                    using (var path = ArenaJournal.Pill(80 * a, 546 * a, 448 * a, 43 * a)) clip.Exclude(path);
                }
            }
            // The old Region is disposed only after the new one is assigned, so the control is
            // never left with a disposed region.
            var old = Region; Region = clip; if (old != null) old.Dispose();
        }
        private static readonly Color ink = Color.FromArgb(237, 235, 226), muted = Color.FromArgb(155, 179, 193), gold = Color.FromArgb(213, 191, 150);
        private void TextAt(Graphics g, string text, float x, float y, float size, Color color, float width = 800, bool serif = false)
        { using (var font = new Font(serif ? "Georgia" : "Segoe UI", size, FontStyle.Regular, GraphicsUnit.Pixel)) using (var brush = new SolidBrush(color)) g.DrawString(text, font, brush, new RectangleF(x, y, width, 220)); }
        private void Card(Graphics g, float x, float y, float w, float h, int alpha = 230)
        { using (var path = ArenaJournal.Pill(x, y, w, h)) using (var fill = new LinearGradientBrush(new RectangleF(x, y, w, h), Color.FromArgb(alpha, 17, 30, 39), Color.FromArgb(alpha, 8, 17, 24), LinearGradientMode.Vertical)) using (var edge = new Pen(Color.FromArgb(55, 132, 158, 171))) { g.FillPath(fill, path); g.DrawLine(edge, x + 22, y, x + w - 22, y); } }
        /// <summary>
        /// Scales the image uniformly so that it covers the whole viewport, centres it and lets the
        /// overflow fall outside. A 1920×1080 image in a 1280×700 viewport takes scale max(0.667,
        /// 0.648) = 0.667, giving 1280×720 at offset (0, −10).
        /// </summary>
        internal static RectangleF CoverBackground(Size image, SizeF viewport)
        {
            float scale = Math.Max(viewport.Width / image.Width, viewport.Height / image.Height);
            return new RectangleF((viewport.Width - image.Width * scale) / 2,
                (viewport.Height - image.Height * scale) / 2, image.Width * scale, image.Height * scale);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            if (Width <= 0 || Height <= 0) return;
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            // After this transform, every coordinate below is in 1280-wide design units, matching
            // the positions used by LayoutView.
            float scale = Width / 1280f; g.ScaleTransform(scale, scale);
            if (background != null)
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // The viewport height is converted back to design units, so the background covers
                // the full control height whatever its aspect ratio.
                var destination = CoverBackground(background.Size, new SizeF(1280, Height / scale));
                g.DrawImage(background, destination);
            }
            // A horizontal gradient darkens the left side where the text sits, and a second
            // gradient darkens the bottom half.
            using (var shade = new LinearGradientBrush(new Rectangle(0, 0, 1280, 710), Color.FromArgb(175, 5, 13, 18), Color.FromArgb(24, 5, 13, 18), LinearGradientMode.Horizontal)) g.FillRectangle(shade, 0, 0, 1280, 710);
            using (var lower = new LinearGradientBrush(new Rectangle(0, 360, 1280, 350), Color.Transparent, Color.FromArgb(192, 6, 14, 18), LinearGradientMode.Vertical)) g.FillRectangle(lower, 0, 360, 1280, 350);
            DrawFireflies(g, phase);
            using (var line = new Pen(Color.FromArgb(47, 65, 78))) g.DrawLine(line, 72, 75, 1206, 75);
            TextAt(g, "BORDECIEL  /  ROLEPLAY", 1004, 34, 11, muted, 230);
            if (page == 0)
            {
                TextAt(g, "CHRONIQUES DE BORDECIEL", 75, 104, 11, gold);
                TextAt(g, "PELRAREN", 68, 124, 86, ink, 650, true);
                TextAt(g, "Vivez un personnage. Écrivez son histoire.", 75, 225, 23, ink, 660, true);
                TextAt(g, "Un monde à habiter, une aventure à partager.", 76, 264, 14, muted, 550);
                Card(g, 55, 303, 494, 304, 228);
                // The play card shows, in order of priority, preparation progress, the server
                // chooser, or the maintenance heading.
                if (preparing) DrawPreparation(g);
                else if (!maintenance)
                {
                    TextAt(g, "CHOISISSEZ VOTRE ROYAUME", 77, 315, 10, muted, 440);
                    TextAt(g, selectedServer == "development" ? "Bordeciel vous attend" : "Un nouveau chapitre, bientôt", 77, 424, 22, ink, 440, true);
                    TextAt(g, selectedServer == "development" ? "Développement · participez à la vie du royaume" : "Le serveur officiel n’est pas encore ouvert.", 78, 455, 11, muted, 440);
                }
                else TextAt(g, "PRÉPARATION DE VOTRE VOYAGE", 77, 326, 11, gold, 440);
                Card(g, 801, 110, 406, 452, 191);
                TextAt(g, "AU FIL DES SAISONS", 827, 136, 11, gold, 340);
                TextAt(g, "Le royaume évolue", 825, 169, 28, ink, 350, true);
                TextAt(g, "MISE À JOUR " + ArenaJournal.Version, 828, 215, 11, Color.FromArgb(132, 208, 193));
                // The side panel lists at most the first three notes, in rows 78 units apart, each
                // clipped to a 66-unit-high box.
                for (int i = 0; i < Math.Min(3, ArenaJournal.Notes.Length); i++)
                {
                    BoundedText(g, (i + 1).ToString("00"), new RectangleF(828, 261 + i * 78, 27, 20), 12, gold, false);
                    BoundedText(g, ArenaJournal.Notes[i],
                        new RectangleF(861, 257 + i * 78, 316, 66), 14, ink, false);
                }
                TextAt(g, "ASSISTANCE & INSTALLATION", 821, 585, 10, muted, 380);
                TextAt(g, "Un même ciel. Mille histoires à écrire.", 77, 628, 13, muted, 620, true);
            }
            else if (page == 1)
            {
                TextAt(g, "BIENVENUE EN BORDECIEL", 75, 102, 11, gold);
                TextAt(g, "Vos premiers pas", 70, 130, 43, ink, 950, true);
                string[] titles = { "01   ENTRER DANS PELRAREN", "02   VOTRE PERSONNAGE", "03   LE MONDE ET LES AUTRES", "04   MAGIE & INSTRUMENTS" };
                string[] bodies = {
                    "Connecte ton compte avec l’avatar Discord en haut.\nMets le jeu à jour, puis utilise JOUER. Le serveur\nactuel est celui de développement. L’officiel\nsera accessible après son ouverture.",
                    "TAB : menu du personnage · I : inventaire\nF6 : dossier et compétences · F7 : carnet\nF2 : masquer / réafficher toutes les interfaces\nLes raccourcis personnalisables sont dans ⚙.",
                    "E : interagir avec un objet ou un établi\nX : interagir avec un joueur proche\nH : changer la portée de la voix\nÉchap : revenir ou fermer le menu actif.",
                    "Lis un livre de sort, puis résous sa formule\ndans l’inventaire. La magie demande le métier\nou la compétence Mage. Utilise un luth, une\nflûte ou un tambour depuis l’inventaire." };
                for (int i = 0; i < 4; i++)
                {
                    // The four tutorial cards form a 2×2 grid; for example, i = 3 is placed at x =
                    // 74 + 575 = 649 and y = 208 + 211 = 419.
                    float x = 74 + (i % 2) * 575, y = 208 + (i / 2) * 211;
                    Card(g, x, y, 550, 193);
                    TextAt(g, titles[i], x + 23, y + 23, 12, gold, 500);
                    TextAt(g, bodies[i], x + 23, y + 63, 16, ink, 500);
                }
                TextAt(g, "F10 : administration du staff. Pour signaler un problème : /report dans le t’chat ou un autel des Divins.", 76, 649, 12, muted, 1110);
            }
            else
            {
                TextAt(g, "CHRONIQUES DE PELRAREN", 75, 102, 11, gold);
                TextAt(g, "Journal des mises à jour", 70, 130, 43, ink, 1000, true);
                Card(g, 74, 208, 1130, 392);
                TextAt(g, "VERSION 0.39.79", 100, 234, 12, gold);
                DrawNews(g);
                TextAt(g, "Développement : vos retours nous aident à préparer l’ouverture officielle.", 100, 628, 13, muted, 1060);
            }
        }
        /// <summary>
        /// Draws the progress card over the play page. It uses the snapshot fields updated by
        /// PrepareInstallation's timer and the stopwatch started there.
        /// </summary>
        internal void DrawPreparation(Graphics g)
        {
            TextAt(g, "PRÉPARATION DE VOTRE VOYAGE", 77, 326, 11, gold);
            TextAt(g, "Installation de Pelraren", 77, 359, 25, ink, 440, true);
            BoundedText(g, preparationText, new RectangleF(78, 402, 437, 66), 15, ink, false);
            using (var track = new SolidBrush(Color.FromArgb(43, 60, 70))) g.FillRectangle(track, 78, 489, 437, 10);
            using (var fill = new SolidBrush(gold))
            {
                // With a known total, the bar width is the clamped done/total ratio. Without one,
                // a 90-unit block slides back and forth along a sine wave, and its x offset of
                // 0..347 keeps it inside the 437-unit track.
                if (preparationTotal > 0) { float ratio = (float)Math.Max(0, Math.Min(1, preparationDone / (double)preparationTotal)); g.FillRectangle(fill, 78, 489, 437 * ratio, 10); }
                else { float ratio = (float)((Math.Sin(preparationWatch.Elapsed.TotalSeconds * 1.8) + 1) / 2); g.FillRectangle(fill, 78 + ratio * 347, 489, 90, 10); }
            }
            // Sizes are shown in mebibytes; for example, done = 524288000 and total = 1048576000
            // read "50 % · 500 / 1000 Mo".
            string progress = preparationTotal > 0
                ? Math.Min(100, preparationDone * 100.0 / preparationTotal).ToString("0") + " % · " + (preparationDone / 1048576.0).ToString("0") + " / " + (preparationTotal / 1048576.0).ToString("0") + " Mo"
                : "Opération en cours…";
            BoundedText(g, progress, new RectangleF(78, 512, 437, 24), 13, gold, false);
            BoundedText(g, "Temps écoulé : " + (int)preparationWatch.Elapsed.TotalMinutes + " min " + preparationWatch.Elapsed.Seconds + " s", new RectangleF(78, 543, 437, 22), 12, muted, false);
            BoundedText(g, "Le jeu sera disponible à la fin de la préparation.", new RectangleF(78, 570, 437, 24), 12, muted, false);
        }

        /// <summary>
        /// Blocks in a modal window until installation ends. The window closes only after the
        /// worker completes, and any exception thrown by locate, the folder prompt or prepare is
        /// rethrown to the caller with its original stack trace.
        /// </summary>
        internal static void PrepareInstallation(string dir, Func<string, string> locate, Action<string, string> prepare, bool connect = true)
        {
            using (var host = new Form())
            {
                host.Text = "Pelraren"; host.ClientSize = new Size(1280, 764);
                host.BackColor = Color.FromArgb(8, 15, 21); host.StartPosition = FormStartPosition.CenterScreen;
                host.FormBorderStyle = FormBorderStyle.FixedSingle; host.MaximizeBox = false;
                var work = Screen.PrimaryScreen.WorkingArea;
                // The window keeps the 1280:764 ratio but shrinks to fit the working area with a
                // 40 px margin. With a working width of 1040, width = 1000, height = 596 and the
                // title band chrome = 42.
                int width = Math.Min(1280, work.Width - 40);
                host.ClientSize = new Size(width, (int)(764.0 * width / 1280.0));
                int chrome = (int)(54.0 * width / 1280.0);
                using (var view = new ArenaLauncherView(dir, connect))
                using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
                using (var worker = new BackgroundWorker())
                {
                    // preparing is set before LayoutView runs, so the server buttons stay hidden
                    // and the fireflies tick skips the process scan.
                    view.preparing = true; view.preparationWatch.Start();
                    view.SetBounds(0, chrome, host.ClientSize.Width, host.ClientSize.Height - chrome);
                    // All of the view's own buttons are disabled, so tabs and links cannot be used
                    // while files are being prepared.
                    foreach (Control control in view.Controls) control.Enabled = false;
                    host.Controls.Add(view); view.Show(); view.LayoutView();
                    var title = new Label { Text = "PELRAREN ROLEPLAY  ·  Préparation", ForeColor = ink, BackColor = host.BackColor,
                        AutoSize = false, Left = 70, Top = 15, Width = 450, Height = 25 };
                    host.Controls.Add(title);
                    string iconPath = Path.Combine(dir, "arena.ico");
                    if (File.Exists(iconPath))
                        using (var carrier = new Icon(iconPath)) host.Icon = (Icon)carrier.Clone();
                    string logoPath = Path.Combine(dir, "pelraren-logo.png");
                    if (File.Exists(logoPath))
                        using (var logo = Image.FromFile(logoPath))
                        {
                            var badge = new PictureBox { Image = new Bitmap(logo), SizeMode = PictureBoxSizeMode.Zoom, Left = 10, Top = 4, Width = 48, Height = 46 };
                            host.Controls.Add(badge);
                            // The PictureBox does not dispose its Image, so the copied bitmap is
                            // released when the badge is disposed along with the host.
                            badge.Disposed += (s, e) => badge.Image.Dispose();
                        }
                    // gate guards done, total and text. They are written by the Progress callback
                    // on the worker thread and read by the UI timer every 100 ms.
                    object gate = new object(); long done = 0, total = 0; string text = "Recherche du dossier Skyrim…";
                    Exception failure = null; bool finished = false;
                    // The global Progress callback is replaced for the duration of the dialog, and
                    // the finally block below always restores the earlier one.
                    Action<long, long, string> previous = ArenaInstallation.Progress;
                    // A positive total marks a copy operation and prefixes the status message;
                    // otherwise the message is shown as given.
                    ArenaInstallation.Progress = (d, t, n) => { lock (gate) { done = d; total = t; text = t > 0 ? "Copie du jeu · " + n : n; } };
                    timer.Tick += (s, e) =>
                    {
                        lock (gate) { view.preparationDone = done; view.preparationTotal = total; view.preparationText = text; }
                        view.Invalidate();
                    };
                    worker.DoWork += (o, e) =>
                    {
                        string source = locate(dir);
                        if (source == null)
                        {
                            // The folder dialog has to run on the UI thread, so Invoke marshals it
                            // there and blocks the worker until the user answers.
                            host.Invoke(new Action(() =>
                            {
                                using (var dialog = new FolderBrowserDialog
                                {
                                    Description = "Choisis ton dossier Skyrim d’origine. Pelraren en créera une copie à côté.",
                                    ShowNewFolderButton = false
                                })
                                    if (dialog.ShowDialog(host) == DialogResult.OK) source = dialog.SelectedPath;
                            }));
                            // Cancelling the dialog becomes an IOException, which reaches the
                            // caller through failure.
                            if (source == null) throw new IOException("Préparation annulée. Le jeu d’origine est conservé.");
                        }
                        // The status resets to an indeterminate check before prepare runs with the
                        // resolved source folder.
                        ArenaInstallation.Progress(0, 0, "Vérification du dossier Pelraren…"); prepare(dir, source);
                    };
                    // Completion runs on the UI thread; it records any error, marks the work
                    // finished and only then closes the window.
                    worker.RunWorkerCompleted += (o, e) => { failure = e.Error; finished = true; timer.Stop(); host.Close(); };
                    // Closing is refused until the worker has finished, so the user cannot dismiss
                    // the window partway through.
                    host.FormClosing += (o, e) => { if (!finished) e.Cancel = true; };
                    // The worker starts only once the window is visible, so the folder dialog has
                    // an owner to attach to.
                    host.Shown += (s, e) => { timer.Start(); worker.RunWorkerAsync(); };
                    try { host.ShowDialog(); } finally { timer.Stop(); ArenaInstallation.Progress = previous; }
                    if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
                }
            }
        }
        /// <summary>
        /// Gives each of the fireflies a fixed home point, spread by multiplying its index modulo
        /// the canvas size, plus two-frequency sine wobble of up to about ±33 units in x and ±25 in
        /// y. For example, i = 2 has home (416, 252).
        /// </summary>
        internal static PointF FireflyPosition(int i, float seconds)
        {
            float baseX = 30 + (i * 193 % 1220), baseY = 38 + (i * 107 % 625);
            return new PointF(
                baseX + (float)Math.Sin(seconds * .19 + i * 1.7) * 24 + (float)Math.Sin(seconds * .37 + i) * 9,
                baseY + (float)Math.Cos(seconds * .16 + i * 2.1) * 18 + (float)Math.Sin(seconds * .29 + i * .7) * 7);
        }
        internal static void DrawFireflies(Graphics g, float seconds)
        {
            // Nothing is drawn when Windows UI effects are turned off.
            if (!SystemInformation.UIEffectsEnabled) return;
            for (int i = 0; i < 32; i++)
            {
                PointF p = FireflyPosition(i, seconds);
                // Brightness follows a squared sine between 0 and 1, so each firefly dims for
                // longer than it glows; alpha then ranges from 0.28 to 1.
                float flash = (float)Math.Pow((Math.Sin(seconds * .8 + i * 2.3) + 1) / 2, 2);
                float alpha = .28f + .72f * flash;
                // Sizes cycle through 2.2, 2.55 and 2.9 by index. Each firefly is drawn as three
                // layers: a faint glow six sizes wide, a body 3.2 sizes wide and a 2-unit core.
                float size = 2.2f + (i % 3) * .35f;
                using (var glow = new SolidBrush(Color.FromArgb((int)(21 * alpha), 244, 211, 117)))
                    g.FillEllipse(glow, p.X - size * 3, p.Y - size * 3, size * 6, size * 6);
                using (var body = new SolidBrush(Color.FromArgb((int)(65 * alpha), 245, 215, 132)))
                    g.FillEllipse(body, p.X - size * 1.6f, p.Y - size * 1.6f, size * 3.2f, size * 3.2f);
                using (var core = new SolidBrush(Color.FromArgb((int)(200 * alpha), 255, 236, 166)))
                    g.FillEllipse(core, p.X - 1, p.Y - 1, 2, 2);
            }
        }
        /// <summary>
        /// LineLimit draws only lines that fit entirely, and EllipsisWord trims at a word boundary.
        /// The clip is intersected with the existing one and restored afterwards, so it does not
        /// leak into later drawing.
        /// </summary>
        private static void BoundedText(Graphics g, string text, RectangleF bounds, float size, Color color, bool serif)
        {
            using (var font = new Font(serif ? "Georgia" : "Segoe UI", size, FontStyle.Regular, GraphicsUnit.Pixel))
            using (var brush = new SolidBrush(color))
            using (var format = new StringFormat())
            {
                format.Trimming = StringTrimming.EllipsisWord; format.FormatFlags = StringFormatFlags.LineLimit;
                var state = g.Save();
                g.SetClip(bounds, CombineMode.Intersect);
                g.DrawString(text, font, brush, bounds, format);
                g.Restore(state);
            }
        }
        /// <summary>
        /// Splits notes into pages of line chunks, each page at most 238 units tall and 1028 wide,
        /// with an 18-unit gap after each chunk. A note that does not fit is cut at the last
        /// character that fits, and the rest continues on a new page. The result always has at
        /// least one page, which may be empty; null or empty notes add nothing.
        /// </summary>
        internal static List<List<NewsLine>> PaginateNews(Graphics g, string[] notes)
        {
            const float maximumHeight = 238f, gap = 18f;
            var pages = new List<List<NewsLine>>();
            var current = new List<NewsLine>();
            pages.Add(current);
            float y = 0;
            using (var font = new Font("Georgia", 18f, FontStyle.Regular, GraphicsUnit.Pixel))
            using (var format = new StringFormat { FormatFlags = StringFormatFlags.LineLimit })
            {
                for (int index = 0; index < notes.Length; index++)
                {
                    string remaining = notes[index] ?? "";
                    while (remaining.Length > 0)
                    {
                        // A new page starts when less than one line plus 2 units of height
                        // remains, so the measurement below always has room for a line.
                        if (maximumHeight - y < font.GetHeight(g) + 2)
                        {
                            current = new List<NewsLine>(); pages.Add(current); y = 0;
                        }
                        int fitted, lines;
                        // fitted counts the characters that fit inside the remaining height at
                        // full width; that prefix becomes the chunk, and measured.Height moves y
                        // down.
                        var measured = g.MeasureString(remaining, font, new SizeF(1028, maximumHeight - y),
                            format, out fitted, out lines);
                        // A note that cannot fit even one character on a fresh page would loop
                        // forever, so pagination throws instead.
                        if (fitted <= 0) throw new InvalidOperationException("News text cannot fit its reading area");
                        current.Add(new NewsLine
                        {
                            Number = index + 1, Text = remaining.Substring(0, fitted), Y = y,
                            Height = measured.Height + 1
                        });
                        remaining = remaining.Substring(fitted);
                        y += measured.Height + gap;
                    }
                }
            }
            return pages;
        }

        private void DrawNews(Graphics g)
        {
            // Pagination is recomputed on every paint from the current notes, so a manifest update
            // or a resize takes effect at once.
            var pages = PaginateNews(g, ArenaJournal.Notes);
            // The stored page is clamped to the available pages here, which corrects the unbounded
            // Next increment and any shrink in the notes.
            newsPage = Math.Max(0, Math.Min(newsPage, pages.Count - 1));
            previousNews.Enabled = newsPage > 0; nextNews.Enabled = newsPage + 1 < pages.Count;
            // The 240-unit clip slightly exceeds the 238-unit page height used by PaginateNews, so
            // the last line on a page is not cut.
            var state = g.Save(); g.SetClip(new RectangleF(100, 281, 1078, 240), CombineMode.Intersect);
            foreach (var line in pages[newsPage])
            {
                BoundedText(g, line.Number.ToString("00"), new RectangleF(100, 282 + line.Y, 36, 24), 12, gold, false);
                BoundedText(g, line.Text, new RectangleF(148, 282 + line.Y, 1028, line.Height), 18, ink, true);
            }
            g.Restore(state);
            // The footer shows the 1-based page against the total, for example "2 / 3".
            BoundedText(g, (newsPage + 1) + " / " + pages.Count, new RectangleF(605, 558, 100, 23), 12, muted, false);
        }
    }
