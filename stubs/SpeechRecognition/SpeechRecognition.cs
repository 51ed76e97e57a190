// Stand-in for the speech service and its client library: recognition runs on this machine with
// Debian's pocketsphinx (pocketsphinx_continuous) and sox. The language and the subscription key
// are passed on but not used: pocketsphinx here has only its en-us model, and no key is checked.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.ProjectOxford.SpeechRecognition
{
    public enum SpeechRecognitionMode
    {
        ShortPhrase,
        LongDictation
    }

    public enum RecognitionStatus
    {
        RecognitionSuccess,
        NoMatch,
        InitialSilenceTimeout,
        DictationEndSilenceTimeout,
        EndOfDictation,
        RecognitionError
    }

    public class RecognizedPhrase
    {
        public RecognizedPhrase(string displayText, double confidence)
        {
            DisplayText = displayText;
            Confidence = confidence;
        }

        public string DisplayText { get; }
        public double Confidence { get; }
    }

    public class RecognitionResult
    {
        public RecognitionResult(RecognitionStatus status, RecognizedPhrase[] results)
        {
            RecognitionStatus = status;
            Results = results;
        }

        public RecognitionStatus RecognitionStatus { get; }
        public RecognizedPhrase[] Results { get; }
    }

    public class SpeechResponseEventArgs : EventArgs
    {
        public SpeechResponseEventArgs(RecognitionResult phraseResponse)
        {
            PhraseResponse = phraseResponse;
        }

        public RecognitionResult PhraseResponse { get; }
    }

    public class PartialSpeechResponseEventArgs : EventArgs
    {
        public PartialSpeechResponseEventArgs(string partialResult)
        {
            PartialResult = partialResult;
        }

        public string PartialResult { get; }
    }

    public class SpeechErrorEventArgs : EventArgs
    {
        public SpeechErrorEventArgs(int speechErrorCode, string speechErrorText)
        {
            SpeechErrorCode = speechErrorCode;
            SpeechErrorText = speechErrorText;
        }

        /// <summary>
        /// The exit code of the tool that failed, or -1 where it could not be started.
        /// </summary>
        public int SpeechErrorCode { get; }
        public string SpeechErrorText { get; }
    }

    public class SpeechIntentEventArgs : EventArgs
    {
        /// <summary>
        /// Nothing sets Payload, so it stays null; the service's intent event carries the intent
        /// result here.
        /// </summary>
        public string Payload { get; }
    }

    public static class SpeechRecognitionServiceFactory
    {
        public static DataRecognitionClient CreateDataClient(SpeechRecognitionMode speechRecognitionMode, string language, string subscriptionKey)
        {
            return new DataRecognitionClient(speechRecognitionMode);
        }
    }

    /// <summary>
    /// Keeps the audio it is sent (a whole wav file) and recognises it on a thread of its own once
    /// EndAudio is called.
    /// </summary>
    public class DataRecognitionClient : IDisposable
    {
        private readonly SpeechRecognitionMode _mode;
        private readonly MemoryStream _audio = new MemoryStream();
        private Thread _thread;

        internal DataRecognitionClient(SpeechRecognitionMode mode)
        {
            _mode = mode;
        }

        public event EventHandler<SpeechResponseEventArgs> OnResponseReceived;
        public event EventHandler<PartialSpeechResponseEventArgs> OnPartialResponseReceived;
        public event EventHandler<SpeechErrorEventArgs> OnConversationError;

        /// <summary>
        /// A data client never raises it.
        /// </summary>
        public event EventHandler<SpeechIntentEventArgs> OnIntent { add { } remove { } }

        public void SendAudio(byte[] buffer, int actualAudioBytesInBuffer)
        {
            _audio.Write(buffer, 0, actualAudioBytesInBuffer);
        }

        public void EndAudio()
        {
            _thread = new Thread(Recognize) { IsBackground = true };
            _thread.Start();
        }

        private void Recognize()
        {
            string input = Path.GetTempFileName();
            string wav = input + ".wav";
            try
            {
                File.WriteAllBytes(input, _audio.ToArray());
                string output;
                if (Run("sox", "-t wav \"" + input + "\" -r 16000 -c 1 -b 16 \"" + wav + "\"", out output)
                    && Run("pocketsphinx_continuous", "-infile \"" + wav + "\" -logfn /dev/null -time yes", out output))
                {
                    RespondToUtterances(output);
                }
            }
            finally
            {
                File.Delete(input);
                File.Delete(wav);
            }
        }

        /// <summary>
        /// Runs a tool and returns its output; where it fails, raises OnConversationError instead.
        /// </summary>
        private bool Run(string tool, string arguments, out string output)
        {
            output = "";
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                using (Process process = Process.Start(info))
                {
                    Task<string> error = process.StandardError.ReadToEndAsync();
                    output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode == 0)
                        return true;
                    OnConversationError?.Invoke(this, new SpeechErrorEventArgs(process.ExitCode, tool + ": " + error.Result.Trim()));
                }
            }
            catch (Exception ex)
            {
                OnConversationError?.Invoke(this, new SpeechErrorEventArgs(-1, tool + ": " + ex.Message));
            }
            return false;
        }

        /// <summary>
        /// Raises a partial and a final response for each utterance that pocketsphinx printed: its
        /// lines "word start end probability" from &lt;s&gt; on, up to &lt;/s&gt;, the next utterance's text
        /// or the end.
        /// </summary>
        private void RespondToUtterances(string output)
        {
            List<string> words = null;
            List<double> probabilities = new List<double>();
            int utterances = 0;
            foreach (string line in (output + "\n").Split('\n'))
            {
                string[] fields = line.Trim().Split(' ');
                double probability;
                if (words != null && fields.Length == 4 && fields[0] != "</s>" && double.TryParse(fields[3], NumberStyles.Float, CultureInfo.InvariantCulture, out probability))
                {
                    if (!fields[0].StartsWith("<") && !fields[0].StartsWith("["))
                    {
                        words.Add(Regex.Replace(fields[0], @"\(\d+\)$", ""));
                        probabilities.Add(probability);
                    }
                }
                else
                {
                    if (words != null && words.Count > 0)
                    {
                        string text = string.Join(" ", words);
                        // Only one partial response is raised per utterance, holding its whole
                        // text, whereas the service raises partials as recognition goes along.
                        OnPartialResponseReceived?.Invoke(this, new PartialSpeechResponseEventArgs(text));
                        Respond(RecognitionStatus.RecognitionSuccess, new RecognizedPhrase(text, probabilities.Average()));
                        utterances++;
                    }
                    words = fields[0] == "<s>" ? new List<string>() : null;
                    probabilities.Clear();
                }
            }
            if (utterances == 0)
                Respond(RecognitionStatus.NoMatch);
            if (_mode == SpeechRecognitionMode.LongDictation)
                Respond(RecognitionStatus.EndOfDictation);
        }

        private void Respond(RecognitionStatus status, params RecognizedPhrase[] results)
        {
            OnResponseReceived?.Invoke(this, new SpeechResponseEventArgs(new RecognitionResult(status, results)));
        }

        public void Dispose()
        {
            _thread?.Join();
            _audio.Dispose();
        }
    }
}
