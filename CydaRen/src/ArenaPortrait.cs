/*
 * Imports a player portrait from an image link on a few HTTPS hosts and returns it as base64 JPEG,
 * run as a background job that callers poll. Request validates the link and creates the single
 * current job under Gate. A pool thread runs Fetch, which follows redirects by hand and checks
 * each one against Allowed, then ConvertImage, which checks the header and size before decoding
 * and produces a 192x240 crop. A job's status can be read for two minutes after it starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;

internal static class ArenaPortrait
{
    private static readonly object Gate = new object();
    /// <summary>
    /// Only one job exists; a new start is refused while the current one is still loading.
    /// </summary>
    private static Job current;

    private sealed class Job
    {
        internal string Id;
        internal string Status = "loading";
        internal string Image = "";
        internal string Error = "";
        /// <summary>
        /// Status requests more than two minutes after Started report the expired-import error.
        /// </summary>
        internal DateTime Started = DateTime.UtcNow;
    }

    // L'import n'accepte que ces hébergeurs et le HTTPS standard.
// Les redirections restent dans cette liste.
internal static bool Allowed(string value) {
    Uri url;
    return value != null && value.Length <= 1800 && Uri.TryCreate(value, UriKind.Absolute, out url) && url.Scheme == "https"
        && url.Port == 443 && url.UserInfo == "" && url.Fragment == ""
        && new[] { "i.imgur.com", "i.ibb.co", "i.postimg.cc", "cdn.discordapp.com", "media.discordapp.net" }
            .Contains(url.DnsSafeHost.ToLowerInvariant());
}

    /// <summary>
    /// A null job yields the expired-import error, so an unknown or stale id looks like an expiry.
    /// </summary>
    private static string Snapshot(Job j)
    {
        string[] values = { j == null ? "" : j.Id, j == null ? "error" : j.Status,
            j == null ? "" : j.Image, j == null ? "Import expiré. Recharge le portrait." : j.Error };
        return new JavaScriptSerializer().Serialize(new { id = values[0], status = values[1], image = values[2], error = values[3] });
    }

    internal static string Request(string method, string path, string payload)
    {
        if (method == "GET" && path.StartsWith("/portrait/status?id=")) {
            // 20 is the length of "/portrait/status?id=", so the rest of the path is the job id.
            var id = path.Substring(20);
            lock (Gate) return Snapshot(current != null && current.Id == id && DateTime.UtcNow - current.Started < TimeSpan.FromMinutes(2) ? current : null);
        }
        if (method != "POST" || path != "/portrait/start") return "{}";
        string link = null;
        // A missing, malformed or url-less payload leaves link null, which Allowed rejects.
        try { var request = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(payload); if (request != null) request.TryGetValue("url", out link); } catch {}
        if (!Allowed(link)) return "{\"status\":\"error\",\"error\":\"Utilise le lien direct HTTPS d’une image Imgur, ImgBB, Postimages ou Discord.\"}";
        Job job;
        lock (Gate) {
            // The check and the replacement share one lock, so two starts cannot both begin
            // loading.
            if (current != null && current.Status == "loading") return "{\"status\":\"error\",\"error\":\"Un portrait est déjà en cours de chargement.\"}";
            job = new Job { Id = Guid.NewGuid().ToString() };
            current = job;
        }
        ThreadPool.QueueUserWorkItem(_ => {
            try {
                var image = Fetch(link);
                lock (Gate) { job.Image = image; job.Status = "ready"; }
            } catch (Exception ex) {
                // InvalidDataException messages are shown to the user; any other failure, such as
                // network or decoding, gets a generic message.
                lock (Gate) { job.Status = "error"; job.Error = ex is InvalidDataException ? ex.Message : "Impossible de charger l’image. Vérifie que le lien ouvre directement une image publique."; }
            }
        });
        lock (Gate) return Snapshot(job);
    }

    internal static string Fetch(string link) {
        // Four requests at most: three redirects can be followed, and a fourth redirect ends the
        // loop with the too-many-redirects error.
        for (int hop = 0; hop < 4; hop++) {
            if (!Allowed(link)) throw new InvalidDataException("Cette adresse d’image n’est pas prise en charge.");
            var request = (HttpWebRequest)WebRequest.Create(link);
            // Redirects are handled here so every target passes Allowed before it is requested.
            request.AllowAutoRedirect = false;
            request.Proxy = null;
            request.Timeout = 8000;
            request.ReadWriteTimeout = 8000;
            request.UserAgent = "Arena-Portrait/0.39.27";
            request.Accept = "image/png,image/jpeg,image/webp";
            using (var response = (HttpWebResponse)request.GetResponse()) {
                int status = (int)response.StatusCode;
                if (status >= 300 && status < 400) {
                    Uri target;
                    // A relative Location resolves against the current link.
                    if (!Uri.TryCreate(new Uri(link), response.Headers["Location"], out target)) throw new InvalidDataException("Lien de redirection invalide.");
                    link = target.AbsoluteUri; continue;
                }
                // A declared body over 8 MiB is rejected early, and an unknown length of -1 passes
                // to the read loop's cap; any status other than 200 also ends here.
                if (status != 200 || response.ContentLength > 8388608) throw new InvalidDataException("Le portrait doit faire moins de 8 Mo.");
                using (var stream = response.GetResponseStream()) using (var bytes = new MemoryStream()) {
                    var buffer = new byte[16384];
                    int read;
                    // A twelve-second deadline covers the whole body, on top of the eight-second
                    // timeout per read.
                    DateTime stopAt = DateTime.UtcNow.AddSeconds(12);
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
                        // The cap is checked before writing, so the buffer never grows past 8 MiB.
                        if (bytes.Length + read > 8388608 || DateTime.UtcNow > stopAt) throw new InvalidDataException("Image trop volumineuse ou chargement trop lent.");
                        bytes.Write(buffer, 0, read);
                    }
                    return ConvertImage(bytes.ToArray());
                }
            }
        }
        throw new InvalidDataException("Trop de redirections. Utilise le lien direct de l’image.");
    }

    // L’en-tête et les dimensions sont vérifiés avant tout Image.FromStream,
    // sans accepter de type inattendu.
    internal static string ConvertImage(byte[] bytes) {
        // PNG is known by the first signature bytes and needs more than 24 bytes so the big-endian
        // width and height at offsets 16 and 20 exist; JPEG is known by its start-of-image marker.
        bool png = bytes.Length > 24 && bytes[0] == 137 && bytes[1] == 80 && bytes[2] == 78 && bytes[3] == 71;
        bool jpeg = bytes.Length > 4 && bytes[0] == 255 && bytes[1] == 216;
        if (!png && !jpeg) throw new InvalidDataException("Utilise une image PNG ou JPEG.");
        int width = 0, height = 0;
        if (png) { width = Read32(bytes, 16); height = Read32(bytes, 20); } else {
            // Walks JPEG segments, each an 0xFF byte, a marker and a big-endian length that counts
            // its own two bytes; it stops at start-of-scan, end-of-image, a malformed segment, or
            // the first start-of-frame marker.
            for (int i = 2; i + 3 < bytes.Length; ) {
                if (bytes[i++] != 255) break;
                int marker = bytes[i++];
                if (marker == 218 || marker == 217) break;
                int length = (bytes[i] << 8) | bytes[i+1];
                if (length < 2 || i + length > bytes.Length) break;
                if ((marker >= 192 && marker <= 195) || (marker >= 197 && marker <= 199) || (marker >= 201 && marker <= 203) || (marker >= 205 && marker <= 207)) {
                    if (length < 8) break;
                    // After the two length bytes comes a precision byte, then the height and the
                    // width, two bytes each.
                    height = (bytes[i+3] << 8) | bytes[i+4]; width = (bytes[i+5] << 8) | bytes[i+6]; break;
                }
                // i pointed at the length bytes, so adding the length lands on the next segment's
                // 0xFF.
                i += length;
            }
        }
        // Without a frame header, width and height stay 0 and are rejected; 4000x4000 is exactly
        // 16,000,000 pixels and passes, while 4001x4000 fails.
        if (width < 1 || height < 1 || width > 8192 || height > 8192 || (long)width * height > 16000000L)
            throw new InvalidDataException("Le portrait est trop grand (16 millions de pixels maximum).");
        using (var source = new MemoryStream(bytes))
        using (var image = Image.FromStream(source, true, true)) {
            using (var portrait = new Bitmap(192, 240)) {
                using (var g = Graphics.FromImage(portrait)) {
                    // The fill colour shows only under transparent pixels, because the scaled
                    // image always covers the frame.
                    g.Clear(Color.FromArgb(223, 207, 170));
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    // The larger scale makes the image cover the frame, centred, with any overflow
                    // cropped; a 400x400 source gets ratio max(0.48, 0.6) = 0.6 and is drawn
                    // 240x240 at x = -24, y = 0.
                    float ratio = Math.Max(192f / image.Width, 240f / image.Height);
                    g.DrawImage(image, (192 - image.Width * ratio) / 2, (240 - image.Height * ratio) / 2,
                        image.Width * ratio, image.Height * ratio);
                }
                var encoder = ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");
                // Lower qualities are tried in turn until the JPEG fits in 24 KiB; if quality 30
                // is still too large, the too-detailed error follows.
                foreach (long quality in new long[] { 75, 60, 45, 30 }) using (var output = new MemoryStream()) using (var parameters = new EncoderParameters(1)) {
                    parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
                    portrait.Save(output, encoder, parameters);
                    if (output.Length <= 24576) return Convert.ToBase64String(output.ToArray());
                }
            }
        }
        throw new InvalidDataException("Ce portrait est trop détaillé. Choisis une image plus simple.");
    }

    /// <summary>
    /// A big-endian 32-bit read; a value with the top bit set comes out negative and fails the size
    /// check.
    /// </summary>
    private static int Read32(byte[] b, int i) { return (b[i] << 24) | (b[i+1] << 16) | (b[i+2] << 8) | b[i+3]; }

}
