/*
 * Listens once through the default microphone for one of a fixed list of spoken formulas and
 * reports the outcome as JSON that callers poll. Request routes start, cancel and status calls.
 * Start replaces the single current job, and a thread-pool worker then builds a French recognition
 * engine, takes the voice lease from ArenaVoiceLease and begins one asynchronous recognition with
 * a ten-second timer that cancels it. Every read or write of the shared job happens under Gate.
 * After each slow step the worker rechecks that its job is still current and not cancelled, so a
 * superseded job never starts listening.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Speech.Recognition;
using System.Web.Script.Serialization;

internal static class ArenaIncantation
{
    /// <summary>
    /// Phrases the grammar accepts. A recognized text is checked against them again after
    /// normalization, and both blocks are matched the same way.
    /// </summary>
    internal static readonly string[] Formulas = new[] {
    "Runa, vim excita",
    "Anima, adesto",
    "Vinculum, materiam coniunge",
    "Sigillum, potentiam serva",
    "Ignis, surge",
    "Frigus, surge",
    "Fulmen, surge",
    "Vulnera, sanate",
    "Ignis, vola",
    "Corpus, indura",
    "Lux, adesto",

    "Arcana, conjuration de seigneur drémora",
    "Arcana, trait de foudre",
    "Arcana, incinération",
    "Arcana, lance gelée",
    "Arcana, cicatrisation",
    "Arcana, transmuter le minerai",
    "Arcana, clairvoyance",
    "Arcana, cercle gardien",
    "Arcana, équilibre",
    "Arcana, tempête de feu",
    "Arcana, calamité des morts-vivants",
    "Arcana, paralysie générale",
    "Arcana, soin magistral",
    "Arcana, cuirasse draconique",
    "Arcana, conjuration de familier de feu",
    "Arcana, flèche spectrale",
    "Arcana, grand péril des morts",
    "Arcana, cercle de protection",
    "Arcana, soulagement",
    "Arcana, fléau des morts",
    "Arcana, moindre fléau des morts",
    "Arcana, grande barrière",
    "Arcana, péril des morts",
    "Arcana, moyenne barrière",
    "Arcana, moindre péril des morts",
    "Arcana, toucher apaisant",
    "Arcana, soin rapide",
    "Arcana, hystérie",
    "Arcana, appel aux armes",
    "Arcana, harmonie",
    "Arcana, discorde",
    "Arcana, déroute",
    "Arcana, pacification",
    "Arcana, invisibilité",
    "Arcana, frénésie",
    "Arcana, inspiration",
    "Arcana, peur",
    "Arcana, calme",
    "Arcana, silence",
    "Arcana, tempête de foudre",
    "Arcana, blizzard",
    "Arcana, mur de foudre",
    "Arcana, mur de glace",
    "Arcana, mur de feu",
    "Arcana, éclairs multiples",
    "Arcana, tempête de glace",
    "Arcana, boule de feu",
    "Arcana, aura foudroyante",
    "Arcana, aura glaciale",
    "Arcana, aura enflammée",
    "Arcana, rune de foudre",
    "Arcana, rune de glace",
    "Arcana, rune de feu",
    "Arcana, éclair foudroyant",
    "Arcana, stalactite",
    "Arcana, golem de foudre",
    "Arcana, golem de glace",
    "Arcana, golem de feu",
    "Arcana, golem zombie",
    "Arcana, expulsion de daedra",
    "Arcana, surzombie",
    "Arcana, manipulation de daedra",
    "Arcana, revenant",
    "Arcana, arc lié",
    "Arcana, atronach de foudre",
    "Arcana, atronach de glace",
    "Arcana, bannissement de daedra",
    "Arcana, hache d'armes liée",
    "Arcana, atronach de feu",
    "Arcana, réanimation",
    "Arcana, détection des morts",
    "Arcana, corps d'ébonite",
    "Arcana, paralysie",
    "Arcana, détection des vivants",
    "Arcana, respiration aquatique",
    "Arcana, télékinésie",
    "Arcana, corps de fer",
    "Arcana, corps de pierre",
    "Arcana, rayonnement",
    "Arcana, moindre barrière",
    "Arcana, courage",
    "Arcana, furie",
    "Arcana, familier",
    "Arcana, allié d'outre-tombe",
    "Arcana, épée liée",
    "Arcana, capture d'âme",
    "Arcana, guérison des morts-vivants",
    "Arcana, guérison nécromantique",
    "Arcana, conjuration de coléreux",
    "Arcana, conjuration de brumeux",
    "Arcana, conjuration d'osseux",
    "Arcana, feu solaire",
    "Arcana, aura de stendarr",
    "Arcana, calamité du vampire",
    "Arcana, conjuration d'engeance des cendres",
    "Arcana, conjuration de quêteur",
    "Arcana, rune de poison",
    "Arcana, dague liée",
    "Arcana, conjuration de gardien des cendres",
    "Arcana, rune de frénésie",
    "Arcana, rune de cendres",
    "Arcana, aura d'impulsivité",
    "Arcana, carapace de cendres"
    };

    /// <summary>
    /// Guards current and every field of the job it points to; recognition callbacks, the timeout
    /// timer and request threads all take it.
    /// </summary>
    private static readonly object Gate = new object();
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Only one job exists at a time. Start replaces it, and Status answers only for the job whose
    /// id matches.
    /// </summary>
    private static Job current;

    /// <summary>
    /// Status goes from starting to listening, then to recognized, retry, error or cancelled;
    /// Engine and Timeout are set only while listening is being prepared.
    /// </summary>
    private sealed class Job
    {
        internal string Id;
        internal string Status = "starting";
        internal string Text = "";
        internal float Confidence;
        internal string Error = "";
        internal SpeechRecognitionEngine Engine;
        internal Timer Timeout;
    }

    /// <summary>
    /// Gives recognizer output and formulas the same form so case, accents and punctuation don't
    /// matter; for example "Arcana, équilibre" and "arcana equilibre" both become "arcana
    /// equilibre", and null becomes an empty string.
    /// </summary>
    internal static string Normalize(string text)
    {
        // NFD sépare chaque accent de sa lettre. On retire seulement ces marques combinantes.
        var normalized = (text ?? "").Normalize(NormalizationForm.FormD).ToLowerInvariant();
        var b = new StringBuilder();
        for (int i = 0; i < normalized.Length; i++)
        {
            char c = normalized[i];
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                b.Append(char.IsLetterOrDigit(c) ? c : ' ');
        }
        // Splitting with RemoveEmptyEntries and joining again collapses runs of spaces, such as
        // the comma and space after "Arcana", into one and trims both ends.
        return string.Join(" ", b.ToString().Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries));
    }

    // La grammaire reste fermée : aucune phrase libre arbitraire n'est acceptée.
    internal static Grammar Grammar()
    {
        // A single Choices over all Formulas means an utterance matches only as a whole formula,
        // recognized with French culture.
        var builder = new GrammarBuilder { Culture = new CultureInfo("fr-FR") };
        builder.Append(new Choices(Formulas));
        // The SpeechRecognized handler checks this name before it accepts a result.
        return new Grammar(builder) { Name = "Arena runes", Priority = 1 };
    }

    /// <summary>
    /// Serializes a job into the JSON returned to callers, or an idle placeholder when j is null;
    /// the microphone field is always the same fixed label.
    /// </summary>
    private static string Snapshot(Job j) => Json.Serialize(new {
        id = j == null ? "" : j.Id,
        status = j == null ? "idle" : j.Status,
        text = j == null ? "" : j.Text,
        confidence = j == null ? 0 : j.Confidence,
        error = j == null ? "" : j.Error,
        microphone = "Microphone Windows par défaut"
    });

    internal static string Status(string id)
    {
        // A mismatched id gets the idle placeholder rather than another job's state.
        lock (Gate) return Snapshot(current != null && current.Id == id ? current : null);
    }

    internal static string Start(string id)
    {
        Guid parsed;
        // Only a GUID id is accepted; anything else returns an error and leaves the current job
        // untouched.
        if (!Guid.TryParse(id, out parsed)) return "{\"status\":\"error\",\"error\":\"Rituel invalide.\"}";
        // Stops any earlier job, including its lease, timer and recognition, before the new one
        // becomes current.
        Cancel(null);
        var job = new Job { Id = id };
        lock (Gate) current = job;
        // Engine setup runs off the caller's thread, so Start returns the starting snapshot at
        // once and callers poll Status.
        ThreadPool.QueueUserWorkItem(delegate {
            SpeechRecognitionEngine engine = null;
            try {
                // Only an installed fr-FR recognizer is used; the catch below shows this
                // exception's message to the user as is.
                var recognizer = SpeechRecognitionEngine.InstalledRecognizers()
                    .FirstOrDefault(r => r.Culture.Name == "fr-FR");
                if (recognizer == null) throw new InvalidOperationException("Installe la reconnaissance vocale française dans les paramètres de langue Windows, puis relance le launcher.");
                engine = new SpeechRecognitionEngine(recognizer);
                engine.LoadGrammar(ArenaIncantation.Grammar());
                // Five seconds of initial silence or babble end the recognition, and half a second
                // of silence after speech ends an utterance.
                engine.InitialSilenceTimeout = TimeSpan.FromSeconds(5);
                engine.BabbleTimeout = TimeSpan.FromSeconds(5);
                engine.EndSilenceTimeout = TimeSpan.FromMilliseconds(500);
                engine.SpeechRecognized += delegate(object sender, SpeechRecognizedEventArgs e) {
                    lock (Gate) {
                        // Results for a replaced job, or one no longer listening, are dropped.
                        if (current != job || job.Status != "listening") return;
                        string text = e.Result.Text;
                        // A result counts only if the lease is still active, it came from this
                        // grammar, its confidence is at least 0.65 and its normalized text equals
                        // a normalized formula; otherwise the job goes to retry with empty text
                        // and zero confidence.
                        bool ok = ArenaVoiceLease.Active()
                            && e.Result.Grammar.Name == "Arena runes"
                            && e.Result.Confidence >= 0.65f
                            && Formulas.Any(f => Normalize(f) == Normalize(text));
                        job.Status = ok ? "recognized" : "retry";
                        job.Text = ok ? text : "";
                        job.Confidence = ok ? e.Result.Confidence : 0;
                        // The lease is released as soon as one utterance has been judged.
                        ArenaVoiceLease.Stop(job.Id);
                    }
                };
                // Runs when the single recognition ends for any reason, including cancel or
                // timeout; a job still listening then becomes retry, or error if the engine
                // reported one.
                engine.RecognizeCompleted += delegate(object sender, RecognizeCompletedEventArgs e) {
                    ArenaVoiceLease.Stop(job.Id);
                    lock (Gate) {
                        if (job.Status == "listening") job.Status = e.Error == null ? "retry" : "error";
                        if (e.Error != null) job.Error = "Le microphone n’est pas disponible. Vérifie les autorisations audio Windows.";
                        if (job.Timeout != null) job.Timeout.Dispose();
                    }
                    // The engine is disposed on another pool thread instead of inside its own
                    // completion callback.
                    ThreadPool.QueueUserWorkItem(_ => {
                    try { ((SpeechRecognitionEngine)sender).Dispose(); } catch {}
                    });
                };
                // Cancel may have run while the engine was being built, so a job that is no longer
                // current or was cancelled is abandoned here.
                lock (Gate) {
                    if (current != job || job.Status == "cancelled") { engine.Dispose(); return; }
                    // Storing the engine before taking the lease lets Cancel stop its recognition
                    // from this point on.
                    job.Engine = engine;
                    // The lease is refused when the game is not in the foreground or the voice
                    // bridge is not connected; the throw carries the message to the catch.
                    if (!ArenaVoiceLease.Start(job.Id))
                        throw new InvalidOperationException("Reviens dans Skyrim avec le vocal connecté pour prononcer la formule.");
                }
                // The microphone is opened outside the lock, so the job's state is checked again
                // below.
                engine.SetInputToDefaultAudioDevice();
                lock (Gate) {
                    if (current != job || job.Status == "cancelled") {
                        ArenaVoiceLease.Stop(job.Id);
                        engine.Dispose();
                        return;
                    }
                    job.Status = "listening";
                    // Single mode stops after one recognized phrase.
                    engine.RecognizeAsync(RecognizeMode.Single);
                    // A one-shot timer cancels this job after ten seconds; the completion handler
                    // or Cancel disposes it.
                    job.Timeout = new Timer(_ => Cancel(job.Id), null, 10000, Timeout.Infinite);
                }
            } catch (Exception ex) {
                // En cas d'erreur, l'allocation créée au démarrage ne doit pas survivre.
                ArenaVoiceLease.Stop(job.Id);
                lock (Gate) {
                    // A cancelled or superseded job keeps its state, so a late failure does not
                    // overwrite it.
                    if (current == job && job.Status != "cancelled") {
                        job.Status = "error";
                        // Only InvalidOperationException messages reach the user; other exceptions
                        // get a generic message.
                        job.Error = ex is InvalidOperationException ? ex.Message : "Reconnaissance vocale indisponible. Vérifie ton microphone et la langue française de Windows.";
                    }
                }
                if (engine != null) try { engine.Dispose(); } catch {}
            }
        });
        lock (Gate) return Snapshot(job);
    }

    internal static void Cancel(string id)
    {
        SpeechRecognitionEngine engine = null;
        lock (Gate) {
            // A null id cancels whichever job is current, a given id only the matching job, and
            // nothing happens when no job exists.
            if (current == null || (id != null && current.Id != id)) return;
            ArenaVoiceLease.Stop(current.Id);
            if (current.Timeout != null) current.Timeout.Dispose();
            // Finished states (recognized, retry, error) are kept as they are.
            if (current.Status == "starting" || current.Status == "listening") current.Status = "cancelled";
            engine = current.Engine;
        }
        // Cancelling is done after Gate is released and its failures are ignored; the completion
        // handler then finds the status already cancelled and leaves it.
        if (engine != null) { try { engine.RecognizeAsyncCancel(); } catch {} }
    }

    internal static string Request(string method, string path, string body)
    {
        // 23 is the length of "/incantation/status?id=", so the unescaped rest of the path is the
        // job id.
        if (method == "GET" && path.StartsWith("/incantation/status?id="))
            return Status(Uri.UnescapeDataString(path.Substring(23)));
        // Other methods, unparsable bodies and bodies without an id all get "{}".
        if (method != "POST") return "{}";

        Dictionary<string, string> request;
        // The POST body must be a flat JSON object of strings that contains id.
        try { request = Json.Deserialize<Dictionary<string, string>>(body); }
        catch { return "{}"; }
        string id;
        if (request == null || !request.TryGetValue("id", out id)) return "{}";
        if (path == "/incantation/start") return Start(id);
        // The reply is cancelled even when no job matched.
        if (path == "/incantation/cancel") { Cancel(id); return "{\"status\":\"cancelled\"}"; }
        return "{}";
    }
}
