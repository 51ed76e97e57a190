/*
 * Command-line entry point that reads the speech key from SPEECH_KEY and checks the argument count
 * for the chosen verb. It then fills the fields of one MyRecorder and runs its play, record,
 * process or tts action. It returns 1 after printing the usage text, otherwise 0.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace PelneRia
{
    class Program
    {
        static int Main(string[] args)
        {
            MyRecorder recorder = new MyRecorder();
            recorder.SubscriptionKey = Environment.GetEnvironmentVariable("SPEECH_KEY") ?? "";
            // Posting to speech recognition is on only when a key was given; an unset variable
            // yields an empty key and so false.
            recorder._sttPost = recorder.SubscriptionKey != "";
            string verb = args.Length > 0 ? args[0] : "";
            // Minimum argument count, verb included: "play x" needs 2 and "record f n" needs 3.
            // Any other verb, or none, needs int.MaxValue, so it always ends at the usage text.
            int needed = verb == "play" ? 2 : verb == "record" || verb == "process" || verb == "tts" ? 3 : int.MaxValue;
            if (args.Length < needed)
            {
                Console.WriteLine("usage: BridgeCallRecorder record <folder> <name> [<input device> [<output device>]]");
                Console.WriteLine("       BridgeCallRecorder process <folder> <name>");
                Console.WriteLine("       BridgeCallRecorder tts <folder> <name>");
                Console.WriteLine("       BridgeCallRecorder play <wav file> [<device>]");
                return 1;
            }
            if (verb == "play")
            {
                recorder.filename = args[1];
                recorder._input = args.Length > 2 ? args[2] : "";
                recorder.PlaySound();
                Console.WriteLine("Press Enter to quit.");
                Console.ReadLine();
                return 0;
            }
            // A trailing separator is ensured because paths below are built by plain
            // concatenation, e.g. "out" and "call" give "out/call" on Linux.
            recorder._outfolder = args[1].EndsWith(Path.DirectorySeparatorChar.ToString()) ? args[1] : args[1] + Path.DirectorySeparatorChar;
            if (verb == "record")
            {
                recorder.filename = args[2];
                recorder._input = args.Length > 3 ? args[3] : "";
                recorder._output = args.Length > 4 ? args[4] : "";
                Task recording = Task.Run(() => recorder.RecordCall());
                Console.WriteLine("Recording: press Enter to stop.");
                Console.ReadLine();
                // After Enter, the stop flag is raised and Main blocks until the recording task
                // has ended.
                recorder._done = true;
                recording.Wait();
            }
            else if (verb == "process")
                recorder.ProcessFile(recorder._outfolder + args[2]);
            else
                recorder.ProcessTTS(recorder._outfolder + args[2]);
            return 0;
        }
    }
}
