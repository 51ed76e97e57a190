/*
 * xUnit tests drive MyRecorder end to end against the file-backed audio devices and the local
 * recognizer. Each test instance gets its own temp folder with capture and render subfolders and
 * points AUDIO_DEVICES at it; the folder is removed afterwards. Input speech is made with
 * espeak-ng and durations are read with sox. The tests check the mp3 and TTS transcript files the
 * recorder writes and, in several cases, that its intermediate files are gone.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using PelneRia;
using Xunit;

// The device tests set AUDIO_DEVICES for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BridgeCallRecorder.Tests
{
    public class RecorderTests : IDisposable
    {
        /// <summary>
        /// The GUID makes the folder unique; xUnit builds a new instance for each test, so no test
        /// sees another's files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "bcr-" + Guid.NewGuid().ToString("N"));

        public RecorderTests()
        {
            Directory.CreateDirectory(Path.Combine(_folder, "capture"));
            Directory.CreateDirectory(Path.Combine(_folder, "render"));
            Environment.SetEnvironmentVariable("AUDIO_DEVICES", _folder);
        }

        public void Dispose()
        {
            // AUDIO_DEVICES is unset so that device lookups after this test find none; then the
            // folder and every recording in it are deleted.
            Environment.SetEnvironmentVariable("AUDIO_DEVICES", null);
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// A recorder set up as Program sets it up, with a speech key given.
        /// </summary>
        private MyRecorder Recorder()
        {
            return new MyRecorder { _outfolder = _folder + Path.DirectorySeparatorChar, SubscriptionKey = "key", _sttPost = true };
        }

        private static string Run(string tool, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A missing tool throws from Process.Start, and a nonzero exit fails the
                // assertion, so either stops the test here.
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        private string Speak(string name, string text)
        {
            string path = Path.Combine(_folder, name);
            // The text is passed inside double quotes, so texts given here must hold none.
            Run("espeak-ng", "-w \"" + path + "\" \"" + text + "\"");
            return path;
        }

        private static double Seconds(string path)
        {
            // sox prints the duration in seconds as a decimal; the invariant culture parses "4.5"
            // the same on any machine.
            return double.Parse(Run("sox", "--i -D \"" + path + "\""), CultureInfo.InvariantCulture);
        }

        private void AssertGone(string name, params string[] endings)
        {
            foreach (string ending in endings)
                Assert.False(File.Exists(Path.Combine(_folder, name + ending)), name + ending);
        }

        [Fact]
        public async Task RecordMixesBothDevicesAndTranscribes()
        {
            // Each device's FriendlyName is its file name without extension, so these files appear
            // as "Mic" and "Speakers".
            Speak("capture/Mic.wav", "good morning, I would like to talk about the weather today");
            Speak("render/Speakers.wav", "yes, it is going to rain this afternoon and tomorrow");
            MyRecorder recorder = Recorder();
            recorder.filename = "call";
            recorder._input = "Mic";
            recorder._output = "Speakers";
            Task recording = Task.Run(() => recorder.RecordCall());
            // At 100 ms pieces, about 40 pieces come from each device before the flag is set.
            await Task.Delay(4000);
            recorder._done = true;
            // The two-minute delay acts as a timeout: if recording has not ended by then, WhenAny
            // returns the delay and the assertion fails instead of the test hanging.
            Assert.Same(recording, await Task.WhenAny(recording, Task.Delay(TimeSpan.FromMinutes(2))));

            Assert.True(Seconds(Path.Combine(_folder, "call.mp3")) > 2);
            Assert.NotEmpty(File.ReadAllText(Path.Combine(_folder, "callTTS.txt")).Trim());
            AssertGone("call", "IN.wav", "IN.mp3", "OUT.wav", "OUT.mp3", "TTS.wav");
        }

        [Fact]
        public async Task RecordReportsDevicesThatFail()
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            // The writer is synchronized because output arrives from the recording task's threads;
            // the console is restored in finally even if recording throws.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                MyRecorder recorder = Recorder();
                // The device folders hold no wav files, so the capture and loopback lookups both
                // throw "No ... audio device", which the recorder is expected to report.
                recorder._sttPost = false;
                recorder.filename = "nodevices";
                Task recording = Task.Run(() => recorder.RecordCall());
                await Task.Delay(1000);
                recorder._done = true;
                await recording;
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains("RecordIN: An Error was trapped", output.ToString());
            Assert.Contains("RecordOUT: An Error was trapped", output.ToString());
        }

        [Fact]
        public async Task PlayWritesTheWavIntoTheRenderDevice()
        {
            // A virtual cable: its render side is heard on its capture side.
            Speak("capture/CABLE Output.wav", "one");
            Speak("render/CABLE Input.wav", "one");
            string played = Speak("hello.wav", "hello there, can you hear me");
            MyRecorder recorder = Recorder();
            recorder.filename = played;
            // Both device names begin with "CABLE"; the assertion below checks that the render one
            // received the audio.
            recorder._input = "CABLE";
            recorder.PlaySound();
            // WasapiOut writes at real-time pace, so the test waits out the played file's length
            // plus 2 s.
            await Task.Delay(TimeSpan.FromSeconds(Seconds(played) + 2));

            // The device takes the audio in pieces of 100 ms.
            Assert.InRange(Seconds(Path.Combine(_folder, "render/CABLE Input.wav")), Seconds(played) - 0.1, Seconds(played) + 0.1);
        }

        [Fact]
        public void TtsTranscribesTheMp3()
        {
            // sox converts the spoken wav to mp3; the test then expects ProcessTTS, given the path
            // without extension, to write talkTTS.txt beside it.
            Run("sox", "\"" + Speak("talk.wav", "please call me back tomorrow about the invoice") + "\" \"" + Path.Combine(_folder, "talk.mp3") + "\"");
            MyRecorder recorder = Recorder();
            recorder.ProcessTTS(Path.Combine(_folder, "talk"));

            Assert.NotEmpty(File.ReadAllText(Path.Combine(_folder, "talkTTS.txt")).Trim());
            // No temporary talk_* files may be left in the folder.
            Assert.Empty(Directory.GetFiles(_folder, "talk_*"));

            // A second recording on the same instance gets none of the first one's text.
            recorder.ProcessTTS(Path.Combine(_folder, "missing"));
            AssertGone("missing", "TTS.txt");
        }

        [Fact]
        public async Task TtsOnAMissingMp3EndsWithoutTranscript()
        {
            // Running on a task lets the one-minute delay below detect a hang.
            Task tts = Task.Run(() => Recorder().ProcessTTS(Path.Combine(_folder, "missing")));

            Assert.Same(tts, await Task.WhenAny(tts, Task.Delay(TimeSpan.FromMinutes(1))));
            AssertGone("missing", "TTS.txt");
        }

        [Fact]
        public void ProcessMixesBothSidesAndTranscribes()
        {
            Speak("lineIN.wav", "this is the first side of the call");
            Speak("lineOUT.wav", "and this is the other side of the call");
            // The base path "line" names lineIN.wav and lineOUT.wav as the two sides; the test
            // expects line.mp3 and lineTTS.txt as results.
            Recorder().ProcessFile(Path.Combine(_folder, "line"));

            Assert.True(File.Exists(Path.Combine(_folder, "line.mp3")));
            Assert.NotEmpty(File.ReadAllText(Path.Combine(_folder, "lineTTS.txt")).Trim());
            AssertGone("line", "IN.wav", "IN.mp3", "OUT.wav", "OUT.mp3", "TTS.wav");
        }
    }
}
