/*
 * Stand-in for the speech engine and microphone of System.Speech.Recognition, which works on
 * Windows alone, so the program runs unchanged here. It holds only what Dictation.cs calls. The
 * default audio device is the UTF-8 text file that SPEECH_MICROPHONE names: each line is one
 * utterance, its text and then its alternates, tab-separated; an empty line is rejected speech.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.Speech.Recognition
{
    public enum RecognizeMode { Single, Multiple }

    public class Grammar { }

    public class DictationGrammar : Grammar { }

    public class RecognizedPhrase
    {
        public string Text { get; internal set; }
    }

    public class RecognitionResult : RecognizedPhrase
    {
        public IEnumerable<RecognizedPhrase> Alternates { get; internal set; }
    }

    public class RecognitionEventArgs : EventArgs
    {
        public RecognitionResult Result { get; internal set; }
    }

    public class SpeechRecognitionEngine : IDisposable
    {
        private readonly ManualResetEvent stopped = new ManualResetEvent(false);
        private string microphone;

        public SpeechRecognitionEngine(CultureInfo culture) { }

        public TimeSpan InitialSilenceTimeout { get; set; }
        public int MaxAlternates { get; set; }

        public event EventHandler<RecognitionEventArgs> SpeechRecognized;
        public event EventHandler<RecognitionEventArgs> SpeechHypothesized;
        public event EventHandler<RecognitionEventArgs> SpeechRecognitionRejected;
        public event EventHandler<AsyncCompletedEventArgs> RecognizeCompleted;

        public void LoadGrammar(Grammar grammar) { }

        public void SetInputToDefaultAudioDevice()
        {
            microphone = Environment.GetEnvironmentVariable("SPEECH_MICROPHONE")
                ?? throw new InvalidOperationException("No audio input device.");
        }

        public void SetInputToNull() => microphone = null;

        public void RecognizeAsync(RecognizeMode mode) => new Thread(Listen) { IsBackground = true }.Start();

        // Like the real engine, a stop takes effect once the current utterance is done.
        public void RecognizeAsyncStop() => stopped.Set();

        public void Dispose() => stopped.Dispose();

        private void Listen()
        {
            Exception error = null;
            try
            {
                var lines = File.ReadAllLines(microphone);
                foreach (var line in lines.TakeWhile(line => !stopped.WaitOne(0)))
                {
                    var fields = line.Split('\t');
                    for (int length = 1; length <= fields[0].Length; length++)
                    {
                        Hear(SpeechHypothesized, fields[0].Substring(0, length), fields);
                    }
                    Hear(line == "" ? SpeechRecognitionRejected : SpeechRecognized, fields[0], fields);
                }
                // After the last line the microphone hears silence.
                stopped.WaitOne(lines.Length == 0 ? InitialSilenceTimeout : Timeout.InfiniteTimeSpan);
            }
            catch (Exception exception)
            {
                error = exception;
            }
            RecognizeCompleted?.Invoke(this, new AsyncCompletedEventArgs(error, false, null));
        }

        // Speech comes in over time, so each event follows a short pause.
        private void Hear(EventHandler<RecognitionEventArgs> handler, string text, string[] fields)
        {
            Thread.Sleep(50);
            var alternates = fields.Take(MaxAlternates).Select(field => new RecognizedPhrase { Text = field });
            handler?.Invoke(this, new RecognitionEventArgs { Result = new RecognitionResult { Text = text, Alternates = alternates } });
        }
    }
}
