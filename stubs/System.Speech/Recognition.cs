// Stand-in for the framework's System.Speech assembly, which Mono does not ship: the recognizer
// and the microphone are a device. Only the System.Speech.Recognition members that
// ArenaIncantation calls are here. The default audio device is the phrase held in the environment
// variable ARENA_SPEECH_INPUT: a phrase equal to one of the loaded choices (ignoring case) is
// recognized, any other phrase is rejected, and no phrase is silence until InitialSilenceTimeout.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Threading;

namespace System.Speech.Recognition
{
    public enum RecognizeMode { Single, Multiple }

    public class RecognizerInfo
    {
        internal RecognizerInfo(CultureInfo culture) { Culture = culture; }
        public CultureInfo Culture { get; private set; }
    }

    public class Choices
    {
        internal readonly string[] Phrases;
        public Choices(params string[] phrases) { Phrases = phrases; }
    }

    public class GrammarBuilder
    {
        internal readonly List<string> Phrases = new List<string>();
        public CultureInfo Culture { get; set; }
        public void Append(Choices alternateChoices) { Phrases.AddRange(alternateChoices.Phrases); }
    }

    public class Grammar
    {
        internal readonly string[] Phrases;
        public Grammar(GrammarBuilder builder) { Phrases = builder.Phrases.ToArray(); }
        public string Name { get; set; }
        public int Priority { get; set; }
    }

    public class RecognitionResult
    {
        internal RecognitionResult(string text, float confidence, Grammar grammar) { Text = text; Confidence = confidence; Grammar = grammar; }
        public string Text { get; private set; }
        public float Confidence { get; private set; }
        public Grammar Grammar { get; private set; }
    }

    public class SpeechRecognizedEventArgs : EventArgs
    {
        internal SpeechRecognizedEventArgs(RecognitionResult result) { Result = result; }
        public RecognitionResult Result { get; private set; }
    }

    public class RecognizeCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal RecognizeCompletedEventArgs(Exception error, bool cancelled) : base(error, cancelled, null) { }
    }

    public class SpeechRecognitionEngine : IDisposable
    {
        private readonly List<Grammar> grammars = new List<Grammar>();
        private readonly ManualResetEvent stop = new ManualResetEvent(false);
        private string input;

        public SpeechRecognitionEngine(RecognizerInfo recognizerInfo) { }
        public static ReadOnlyCollection<RecognizerInfo> InstalledRecognizers()
        {
            return new ReadOnlyCollection<RecognizerInfo>(new[] { new RecognizerInfo(new CultureInfo("fr-FR")) });
        }
        public TimeSpan InitialSilenceTimeout { get; set; }
        public TimeSpan BabbleTimeout { get; set; }
        public TimeSpan EndSilenceTimeout { get; set; }
        public event EventHandler<SpeechRecognizedEventArgs> SpeechRecognized;
        public event EventHandler<RecognizeCompletedEventArgs> RecognizeCompleted;

        public void LoadGrammar(Grammar grammar) { grammars.Add(grammar); }
        public void SetInputToDefaultAudioDevice() { input = Environment.GetEnvironmentVariable("ARENA_SPEECH_INPUT"); }

        /// <summary>
        /// Listens on another thread, as the real engine does, and always ends with
        /// RecognizeCompleted; SpeechRecognized comes first when the phrase is one of the choices.
        /// </summary>
        public void RecognizeAsync(RecognizeMode mode)
        {
            stop.Reset();
            string phrase = input;
            ThreadPool.QueueUserWorkItem(delegate
            {
                RecognitionResult result = null;
                if (String.IsNullOrEmpty(phrase)) stop.WaitOne(InitialSilenceTimeout);
                else
                    foreach (Grammar grammar in grammars)
                        foreach (string choice in grammar.Phrases)
                            if (result == null && String.Equals(choice, phrase, StringComparison.OrdinalIgnoreCase)) result = new RecognitionResult(choice, 0.9f, grammar);
                bool cancelled = stop.WaitOne(0);
                EventHandler<SpeechRecognizedEventArgs> recognized = SpeechRecognized;
                if (result != null && !cancelled && recognized != null) recognized(this, new SpeechRecognizedEventArgs(result));
                EventHandler<RecognizeCompletedEventArgs> completed = RecognizeCompleted;
                if (completed != null) completed(this, new RecognizeCompletedEventArgs(null, cancelled));
            });
        }
        public void RecognizeAsyncCancel() { stop.Set(); }
        public void Dispose() { stop.Set(); }
    }
}
