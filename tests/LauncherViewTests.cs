/*
 * Tests the launcher view and the news journal: the header caption built from the server's health
 * answer, which news manifests are accepted, how long notes are paged, and the switching of pages
 * and servers. The view test points authBaseUrl at a loopback HTTP server on a free port, and
 * tests that change ArenaJournal's static notes and version restore them in finally so later tests
 * see the original values.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

public class LauncherViewTests
{
    /// <summary>A loopback stand-in of the game's server answering the two addresses the view reads.</summary>
    static HttpListener Server(string health, string manifest, out string url)
    {
        // Binding port 0 lets the system pick a free port, which is read and released so the
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        new Thread(() =>
        {
            // Disposing the listener at the end of the test makes GetContext throw, and the empty
            // catch ends the thread.
            try
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    // Any path other than /health gets the manifest body, so the two addresses the
                    // view reads need no further routes.
                    byte[] body = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/health" ? health : manifest);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }
            catch { }
        }) { IsBackground = true }.Start();
        return listener;
    }

    [Fact]
    public void ViewShowsTheServerStatusAndNewerNews()
    {
        string url, folder = Support.Folder();
        string[] notes = ArenaJournal.Notes; string version = ArenaJournal.Version;
        using (var server = Server("{\"ok\":true,\"gameOnline\":true,\"playersOnline\":12}", "{\"version\":\"0.39.80\",\"notes\":[\"Nouvelle note\"]}", out url))
        {
            // The fresh folder's configuration sends the view to this server, read through
            // authBaseUrl as AuthBase does.
            File.WriteAllText(Path.Combine(folder, "launcher-config.json"), "{\"authBaseUrl\":\"" + url + "\"}");
            try
            {
                Support.Ui(() =>
                {
                    using (var view = new ArenaLauncherView(folder))
                    {
                        string caption = null;
                        // caption stays null until the status event fires, so the wait ends once
                        // the status arrived and the manifest's single note was applied.
                        view.ServerStatusChanged += delegate { caption = view.HeaderCaption; };
                        view.SetBounds(0, 0, 1280, 706);
                        // Reading Handle creates the window handle; the assert only checks that
                        // creation succeeded.
                        Assert.NotEqual(IntPtr.Zero, view.Handle);
                        Support.Until(() => caption != null && ArenaJournal.Notes.Length == 1, 20);
                        // The 12 comes from playersOnline in the health body.
                        Assert.Equal("SERVEUR DE TEST\n12 / 300 joueurs · En ligne", caption);
                        Assert.Equal("Nouvelle note", ArenaJournal.Notes[0]);
                    }
                });
            }
            finally { ArenaJournal.Notes = notes; ArenaJournal.Version = version; }
        }
    }

    /// <summary>
    /// Offline is reported when gameOnline is false or ok is a string instead of a boolean; a
    /// negative or fractional playersOnline keeps the server connected but drops the count.
    /// </summary>
    [Theory]
    [InlineData("{\"ok\":true,\"gameOnline\":false,\"playersOnline\":3}", false, "Serveur hors ligne")]
    [InlineData("{\"ok\":\"true\",\"gameOnline\":true}", false, "Serveur hors ligne")]
    [InlineData("{\"ok\":true,\"gameOnline\":true,\"playersOnline\":-1}", true, "En ligne · effectif indisponible")]
    [InlineData("{\"ok\":true,\"gameOnline\":true,\"playersOnline\":2.5}", true, "En ligne · effectif indisponible")]
    public void ServerStatusRules(string json, bool expected, string text)
    {
        bool connected;
        Assert.Equal(text, ArenaLauncherView.ReadServerStatus(json, out connected));
        Assert.Equal(expected, connected);
    }

    [Fact]
    public void ManifestRules()
    {
        string[] notes = ArenaJournal.Notes; string version = ArenaJournal.Version;
        try
        {
            // Versions 0.38.99 and 0.39.1, a blank note, notes that are not an array, and text
            // that is not JSON are all refused; Assert.Same then checks by reference that the
            // notes array was never replaced.
            Assert.False(ArenaJournal.ApplyManifest("{\"version\":\"0.38.99\",\"notes\":[\"a\"]}"));
            Assert.False(ArenaJournal.ApplyManifest("{\"version\":\"0.39.1\",\"notes\":[\"a\"]}"));
            Assert.False(ArenaJournal.ApplyManifest("{\"version\":\"0.40.0\",\"notes\":[\"a\",\" \"]}"));
            Assert.False(ArenaJournal.ApplyManifest("{\"version\":\"0.40.0\",\"notes\":\"a\"}"));
            Assert.False(ArenaJournal.ApplyManifest("pas du json"));
            Assert.Same(notes, ArenaJournal.Notes);
            // Text after the three numbers is dropped from the stored version, so 0.40.1-beta
            // becomes 0.40.1.
            Assert.True(ArenaJournal.ApplyManifest("{\"version\":\"0.40.1-beta\",\"notes\":[\"a\",\"b\"]}"));
            Assert.Equal("0.40.1", ArenaJournal.Version);
            Assert.Equal(new[] { "a", "b" }, ArenaJournal.Notes);
        }
        finally { ArenaJournal.Notes = notes; ArenaJournal.Version = version; }
    }

    [Fact]
    public void LongNewsContinueOnTheNextPageUnderTheSameNumber()
    {
        using (var bitmap = new Bitmap(1, 1))
        using (var g = Graphics.FromImage(bitmap))
        {
            // An empty list still yields one page.
            Assert.Single(ArenaLauncherView.PaginateNews(g, new string[0]));
            // The second note is "mot " repeated 399 times (400 empty strings joined by 399
            // spaces, each replaced), long enough to spill past the first page; its continuation
            // keeps number 2, and every line must end within 240.
            var pages = ArenaLauncherView.PaginateNews(g, new[] { "Courte.", string.Join(" ", new string[400]).Replace(" ", "mot ") });
            Assert.True(pages.Count > 1);
            Assert.Equal(1, pages[0][0].Number);
            Assert.Equal(2, pages[1][0].Number);
            Assert.All(pages, page => Assert.All(page, line => Assert.True(line.Y + line.Height <= 240)));
        }
    }

    [Fact]
    public void PagesAndServerChoice()
    {
        Support.Ui(() =>
        {
            // Three page changes are expected across these four calls, and the unknown name
            // "autre" leaves official selected.
            using (var view = new ArenaLauncherView(Support.Folder(), false))
            {
                int changes = 0;
                view.PageChanged += delegate { changes++; };
                Assert.True(view.IsPlayScreen);
                view.SelectServer("official");
                Assert.Equal("OFFICIEL · DÉCONNECTÉ", view.HeaderCaption);
                Assert.False(view.IsPlayScreen);
                view.SelectServer("autre");
                Assert.Equal("official", view.SelectedServer);
                view.SelectServer("development");
                view.ShowPage(2);
                Assert.False(view.IsPlayScreen);
                Assert.Equal(3, changes);
            }
        });
    }
}
