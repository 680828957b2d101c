/*
 * Exercises the local HTTP service, which the static constructor starts once for every test. Each
 * answer must be JSON with an open CORS origin. Incantation jobs are started under a fresh id and
 * polled until they reach a status, with the spoken phrase set through ARENA_SPEECH_INPUT and the
 * foreground check swapped by the test. Portrait jobs check the link scheme and host before
 * fetching, and a separate conversion turns PNG bytes into a small base64 JPEG or rejects them.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using CydaRen;
using Xunit;

public class ServiceTests
{
    /// <summary>
    /// Serve runs here before any test, so the port test's call is a second start.
    /// </summary>
    static ServiceTests() { Program.Serve(); }

    /// <summary>
    /// Downloads for GET and otherwise uploads the body with the given verb, then checks the CORS
    /// and JSON headers on every answer before returning the body.
    /// </summary>
    static string Call(string method, string path, string body = null)
    {
        using (var client = new WebClient { Encoding = Encoding.UTF8 })
        {
            string answer = method == "GET" ? client.DownloadString(Program.ServiceUrl.TrimEnd('/') + path) : client.UploadString(Program.ServiceUrl.TrimEnd('/') + path, method, body);
            Assert.Equal("*", client.ResponseHeaders["Access-Control-Allow-Origin"]);
            Assert.StartsWith("application/json", client.ResponseHeaders["Content-Type"]);
            return answer;
        }
    }

    /// <summary>Polls a status address until its answer holds the text.</summary>
    static string Await(string path, string text)
    {
        string answer = "";
        // Starting from an empty answer forces at least one request, and 100 rounds of 100 ms give
        // the job about ten seconds.
        for (int i = 0; i < 100 && !answer.Contains(text); i++) { Thread.Sleep(100); answer = Call("GET", path); }
        Assert.Contains(text, answer);
        return answer;
    }

    static string Incantation(string phrase)
    {
        string id = Guid.NewGuid().ToString();
        // Setting null removes the variable, and the job then stays listening, as the last
        // incantation test shows.
        Environment.SetEnvironmentVariable("ARENA_SPEECH_INPUT", phrase);
        // The answer is the new job; the worker may already have moved it past "starting".
        Assert.Contains("\"id\":\"" + id + "\"", Call("POST", "/incantation/start", "{\"id\":\"" + id + "\"}"));
        return id;
    }

    [Fact]
    public void IncantationNeedsTheGameInFront()
    {
        string id = Incantation("Ignis, surge");
        // With the default foreground check, the job ends in error asking the player to go back to
        // Skyrim, and the id rituel is refused at once.
        Assert.Contains("Reviens dans Skyrim", Await("/incantation/status?id=" + id, "\"status\":\"error\""));
        Assert.Contains("Rituel invalide.", Call("POST", "/incantation/start", "{\"id\":\"rituel\"}"));
    }

    [Fact]
    public void SpokenFormulaIsRecognizedAndOthersRetried()
    {
        // The default foreground check is saved so that finally can put it back for the other
        // tests.
        var foreground = ArenaVoiceLease.Foreground;
        using (var bridge = MemoryMappedFile.CreateNew("Local\\ArenaVoiceLiveKitV2", 40))
        using (var view = bridge.CreateViewAccessor())
        {
            // Fills the 40-byte mapping at offsets 0, 4, 32 and 36 before any job starts, so the
            // service finds it already set.
            view.Write(0, 0x41564F49u); view.Write(4, 2u); view.Write(32, 1); view.Write(36, 1);
            ArenaVoiceLease.Foreground = () => true;
            try
            {
                string id = Incantation("ignis, SURGE");
                // The phrase matches regardless of case and is reported in its written form,
                // Ignis, surge.
                Assert.Contains("\"text\":\"Ignis, surge\"", Await("/incantation/status?id=" + id, "\"status\":\"recognized\""));
                // A phrase that is not a formula leaves the job asking for another try instead of
                // failing.
                Await("/incantation/status?id=" + Incantation("Bonjour"), "\"status\":\"retry\"");
                id = Incantation(null);
                Await("/incantation/status?id=" + id, "\"status\":\"listening\"");
                // Cancel answers at once with the cancelled status, and polling then confirms that
                // the job keeps it.
                Assert.Contains("cancelled", Call("POST", "/incantation/cancel", "{\"id\":\"" + id + "\"}"));
                Await("/incantation/status?id=" + id, "\"status\":\"cancelled\"");
            }
            finally { ArenaVoiceLease.Foreground = foreground; Environment.SetEnvironmentVariable("ARENA_SPEECH_INPUT", null); }
        }
    }

    [Fact]
    public void TakenPortLeavesTheServiceOutWithoutStoppingTheStart()
    {
        // The static constructor already holds the port, so this second start must not throw, and
        // the first service keeps answering. An unknown id reports idle.
        Program.Serve();
        Assert.Contains("idle", Call("GET", "/incantation/status?id=none"));
    }

    [Fact]
    public void PreflightIsAnswered()
    {
        // ServiceUrl is joined here without a slash, so it ends in one, which Call trims before
        // adding its paths.
        var request = (HttpWebRequest)WebRequest.Create(Program.ServiceUrl + "portrait/start");
        request.Method = "OPTIONS";
        using (var response = (HttpWebResponse)request.GetResponse())
        {
            Assert.Equal("GET, POST", response.Headers["Access-Control-Allow-Methods"]);
            Assert.Equal("Content-Type", response.Headers["Access-Control-Allow-Headers"]);
        }
    }

    [Fact]
    public void PortraitFromAnotherHostIsRefusedAndAnUnreachableOneFails()
    {
        // One link has another host and the other uses plain HTTP, so both the host and the scheme
        // are checked before a job starts.
        Assert.Contains("lien direct HTTPS", Call("POST", "/portrait/start", "{\"url\":\"https://images.example/a.png\"}"));
        Assert.Contains("lien direct HTTPS", Call("POST", "/portrait/start", "{\"url\":\"http://i.imgur.com/a.png\"}"));
        string answer = Call("POST", "/portrait/start", "{\"url\":\"https://i.imgur.com/a.png\"}");
        // Takes the job id from the raw JSON, between the id key and the next quote.
        string id = answer.Split(new[] { "\"id\":\"" }, StringSplitOptions.None)[1].Split('"')[0];
        // The accepted link cannot be loaded here, so the job ends in error with the load message.
        Assert.Contains("Impossible de charger l’image", Await("/portrait/status?id=" + id, "\"status\":\"error\""));
    }

    [Fact]
    public void PortraitIsConvertedToASmallJpeg()
    {
        byte[] png;
        using (var image = new Bitmap(400, 300))
        using (var stream = new MemoryStream())
        {
            using (var g = Graphics.FromImage(image)) g.Clear(Color.SteelBlue);
            image.Save(stream, ImageFormat.Png);
            png = stream.ToArray();
        }
        // ConvertImage returns base64 JPEG text, and the 400 by 300 picture comes back as 192 by
        // 240.
        using (var jpeg = Image.FromStream(new MemoryStream(Convert.FromBase64String(ArenaPortrait.ConvertImage(png)))))
        {
            Assert.Equal(new Size(192, 240), jpeg.Size);
            Assert.Equal(ImageFormat.Jpeg.Guid, jpeg.RawFormat.Guid);
        }
        // A GIF signature is refused with a message that names the two accepted formats.
        Assert.Contains("PNG ou JPEG", Assert.Throws<InvalidDataException>(() => ArenaPortrait.ConvertImage(Encoding.ASCII.GetBytes("GIF89a-------------------------"))).Message);
        byte[] huge = (byte[])png.Clone();
        // Bytes 16 to 23 of a PNG hold its width and height, so this declares 0x0FA1 by 0x0FA0,
        // which is 4001 by 4000 or 16,004,000 pixels, and the conversion must refuse it by its
        // size.
        new byte[] { 0, 0, 0x0F, 0xA1, 0, 0, 0x0F, 0xA0 }.CopyTo(huge, 16);
        Assert.Contains("16 millions", Assert.Throws<InvalidDataException>(() => ArenaPortrait.ConvertImage(huge)).Message);
    }
}
