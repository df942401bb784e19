/*
 * Runs a zh-CN dictation engine and writes each event as a tab-separated kind/value line through
 * Report. Main sets up the engine, then waits until recognition completes, a stop is requested, or
 * a timeout passes. A background thread reading standard input requests the stop. The phase
 * variable records how far setup got, so a failure reports which stage broke.
 */
using System;
using System.Globalization;
using System.Speech.Recognition;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

internal static class Dictation
{
    /// <summary>
    /// Report runs from recognizer event handlers and from Main, so this lock keeps each output
    /// line whole.
    /// </summary>
    private static readonly object outputLock = new object();
    private static readonly ManualResetEvent completed = new ManualResetEvent(false);
    private static readonly ManualResetEvent stop = new ManualResetEvent(false);
    private static Exception recognitionError;

    private static void Report(string kind, string value = "")
    {
        lock (outputLock)
        {
            // Newlines become spaces so each report is exactly one line, which the reader can
            // split at the first tab.
            Console.WriteLine(kind + "\t" + value.Replace('\r', ' ').Replace('\n', ' '));
            Console.Out.Flush();
        }
    }

    private static string BestText(RecognitionResult result)
    {
        var text = result.Text;
        // Changes 和 to 盒 after a listed word when an edit verb, 的, or the end of the text follows.
        // For example, 纸和改成 becomes 纸盒改成.
        var repaired = Regex.Replace(text, "(包装|礼品|纸|卡|双插|扣底|飞机|月饼)和(?=改成|换成|放在|缩小|放大|做成|的|$)", "$1盒");
        if (text != repaired)
        {
            foreach (var candidate in result.Alternates)
            {
                // The repair is kept only if the engine offered that exact text as one of its
                // alternates (at most five); otherwise the original text is returned.
                if (candidate.Text == repaired)
                {
                    return repaired;
                }
            }
        }
        return text;
    }

    private static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        string phase = "language";
        try
        {
            using (var recognizer = new SpeechRecognitionEngine(CultureInfo.GetCultureInfo("zh-CN")))
            {
                recognizer.LoadGrammar(new DictationGrammar());
                recognizer.InitialSilenceTimeout = TimeSpan.FromSeconds(15);
                recognizer.MaxAlternates = 5;
                recognizer.SpeechRecognized += (s, e) =>
                {
                    Report("text", BestText(e.Result));
                };
                recognizer.SpeechHypothesized += (s, e) =>
                {
                    Report("partial", e.Result.Text);
                };
                recognizer.SpeechRecognitionRejected += (s, e) =>
                {
                    // An empty partial clears any hypothesis already shown for speech the engine
                    // rejected.
                    Report("partial", "");
                };
                recognizer.RecognizeCompleted += (s, e) =>
                {
                    // Only this handler sets completed. It stores any error so Main can rethrow
                    // it.
                    recognitionError = e.Error;
                    completed.Set();
                };
                phase = "microphone";
                recognizer.SetInputToDefaultAudioDevice();
                recognizer.RecognizeAsync(RecognizeMode.Multiple);
                Report("ready");
                var watchdog = new Thread(() =>
                {
                    // A closed input exits at once with code 0 and writes no end line. Any line
                    // read requests a stop.
                    if (Console.ReadLine() == null)
                    {
                        Environment.Exit(0);
                    }
                    stop.Set();
                });
                watchdog.IsBackground = true;
                watchdog.Start();
                // Index 0 means recognition completed. Index 1 (stop) or a timeout after 180000 ms
                // (three minutes) makes the code stop recognition and wait up to 5 s for
                // completion.
                int index = WaitHandle.WaitAny(new WaitHandle[] { completed, stop }, 180000);
                if (index != 0)
                {
                    recognizer.RecognizeAsyncStop();
                    if (!completed.WaitOne(5000))
                    {
                        throw new TimeoutException();
                    }
                }
                if (recognitionError != null)
                {
                    throw recognitionError;
                }
                recognizer.SetInputToNull();
            }
            Report("end");
            return 0;
        }
        catch (Exception)
        {
            // The phase is language if creating the engine or loading the grammar failed, and
            // microphone after that. The exception itself is not reported.
            Report("error", phase);
            return 1;
        }
    }
}
