/*
 * Records a two-sided call and post-processes it with external tools. RecordCall starts RecordIN
 * and RecordOUT on background tasks under one base path, blocks until the public _done flag is
 * set, and stops both. It then runs sox to resample each side to mp3, mix the two into <base>.mp3
 * and delete the intermediate files. When _sttPost is true, STTCall transcribes the mix: mp3splt
 * cuts it into chunks, and each chunk is trimmed to wav and streamed to a Project Oxford
 * DataRecognitionClient whose OUT response handler appends phrases to _recTextOUT. Each chunk
 * waits on _recTextOUTDone, which STTCall clears and the OUT response and error handlers set;
 * ProcessFile and ProcessTTS reuse the same pipeline on existing files.
 */
using System;
using CSCore;
using CSCore.Codecs;
using CSCore.CoreAudioAPI;
using CSCore.SoundIn;
using CSCore.SoundOut;
using System.IO;
using System.Linq;
using Microsoft.ProjectOxford.SpeechRecognition;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Media;
using System.Reflection;

using System.Diagnostics;
using System.Speech.Recognition;

namespace PelneRia
{
    /// <summary>
    /// All settings and results are public fields. A caller sets _input, _output, _outfolder,
    /// filename, _sttPost and SubscriptionKey, calls RecordCall, ProcessFile or ProcessTTS, and
    /// then reads _recTextOUT. STTCall calls on one instance share _recTextOUT, _recTextOUTDone and
    /// _dataClientOUT, so they must not overlap.
    /// </summary>
    public class MyRecorder
    {
        #region Global Variables
        /// <summary>
        /// Declare Global Variables
        /// </summary>

        
        public string filename = "";
        public string _input = "";
        public string _output = "";
        /// <summary>
        /// Paths are built by plain concatenation, not Path.Combine, so this value must end with a
        /// backslash: "C:\temp\" + "call1" gives "C:\temp\call1". STTCall also searches this folder
        /// for the split chunks and strips this exact prefix from the mix path.
        /// </summary>
        public string _outfolder = @"C:\temp\";
        /// <summary>
        /// RecordCall polls this flag on its own thread and returns from the wait once another
        /// caller sets it true. RecordCall does not reset it, so the caller must set it false
        /// before a further recording or the wait ends at once.
        /// </summary>
        public bool _done = false;
        /// <summary>
        /// Gates the transcription step in RecordCall, ProcessFile and ProcessTTS; when false,
        /// those methods only convert, mix and clean up.
        /// </summary>
        public bool _sttPost = false;

        /// <summary>
        /// Passed unchanged to SpeechRecognitionServiceFactory each time a data client is created,
        /// one client per transcribed chunk.
        /// </summary>
        public string SubscriptionKey = "";
        /// <summary>
        /// Language passed by STTCall to CreateDataRecoClientOUT for every chunk.
        /// </summary>
        public string _recoLanguage = "en-us";
        private DataRecognitionClient _dataClientIN;
        /// <summary>
        /// Overwritten with a new client for each chunk in STTCall and disposed before the next
        /// chunk is sent.
        /// </summary>
        private DataRecognitionClient _dataClientOUT;
        /// <summary>
        /// Built up by the IN response handler and the System.Speech IN handler, each appending
        /// phrases followed by a space.
        /// </summary>
        public string _recTextIN = "";
        /// <summary>
        /// Transcript of the current STTCall run; IntentDataClient_OnResponseReceived2 appends one
        /// line per phrase across all chunks, and callers save it when it is not empty.
        /// </summary>
        public string _recTextOUT = "";
        public bool _recTextINDone = false;
        /// <summary>
        /// Handshake for one chunk: STTCall sets it false before sending, and the OUT response,
        /// conversation error or completion handlers set it true to end STTCall's wait loop.
        /// </summary>
        public bool _recTextOUTDone = false;
        #endregion

        /// <summary>
        /// Record Bridge Calls
        /// From a windows client
        /// </summary>
        public void RecordCall()
        {
            try
            {
                // RecordIN and RecordOUT get the same base path; the steps below expect
                // <base>IN.wav and <base>OUT.wav to exist under it once both have stopped.
                RecordIN ri = new RecordIN();
                ri._done = false;
                ri._input = _input;
                ri.filename = _outfolder + filename;
                // Both recorders start on tasks that are not awaited, so this method learns
                // nothing of their failure; it only waits on _done.
                Task.Factory.StartNew(() =>
                {
                    ri.Start();
                });




                RecordOUT ro = new RecordOUT();
                ro._done = false;
                ro._output = _output;
                ro.filename = _outfolder + filename;
                Task.Factory.StartNew(() =>
                {
                    ro.Start();
                });




                // Blocks the calling thread in 100 ms steps until another thread sets _done true.
                while (_done == false)
                {
                    Thread.Sleep(100);
                }

                // Only the done flags of both recorders are set; nothing waits here for their
                // tasks to finish.
                ro._done = true;
                ri._done = true;
            }
            catch (Exception ex)
            {
                StackTrace t = new StackTrace(ex, true);
                Globals.report_error("Record Call: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());
            }

            // The recorder tasks are not awaited, so this fixed one-second pause is the only wait
            // between signalling them to stop and sox opening their wav files.
            Thread.Sleep(1000);

            // Quotes are stripped first so that each path below gets exactly one pair. The quotes
            // let paths with spaces reach sox as single arguments, and they are removed again with
            // Replace before any File call.
            string baseName = (_outfolder + filename).Replace("\"", "");
            string INWAV = "\"" + baseName + "IN.wav\"";
            string OUTWAV = "\"" + baseName + "OUT.wav\"";
            string INMP3 = "\"" + baseName + "IN.mp3\"";
            string OUTMP3 = "\"" + baseName + "OUT.mp3\"";
            string OUTMP3Combined = "\"" + baseName + ".mp3\"";
            string OUTWAVTTS = "\"" + baseName + "TTS.wav\"";

            try
            {
                // Each external step has its own try, so a failed conversion is reported and the
                // later steps still run on whatever files exist.
                Process rr = new Process();
                rr.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // sox.exe is expected in the same folder as the running assembly, not on the PATH.
                rr.StartInfo.FileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\sox.exe";
                // Resamples the IN side to 16 kHz, 16-bit mp3 and raises it by 10 dB before
                // mixing; the OUT side below gets no gain.
                rr.StartInfo.Arguments = INWAV + " -r 16k -b 16 " + INMP3 + " gain +10";
                Console.WriteLine(rr.StartInfo.FileName + " " + rr.StartInfo.Arguments);
                rr.Start();
                rr.WaitForExit();
                rr.Dispose();
            }
            catch (Exception ex)
            {
                StackTrace t = new StackTrace(ex, true);
                Globals.report_error("Record Call: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());

            }
            try
            {
                Process rr = new Process();
                rr.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                rr.StartInfo.FileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\sox.exe";
                rr.StartInfo.Arguments = OUTWAV + " -r 16k -b 16 " + OUTMP3;
                Console.WriteLine(rr.StartInfo.FileName + " " + rr.StartInfo.Arguments);
                rr.Start();
                rr.WaitForExit();
                rr.Dispose();
            }
            catch (Exception ex)
            {
                StackTrace t = new StackTrace(ex, true);
                Globals.report_error("Record Call: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());

            }

            try
            {
                Process rr = new Process();
                rr.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                rr.StartInfo.FileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\sox.exe";
                // The -m option mixes the two mp3 inputs into a single file, <base>.mp3, which is
                // the only recording left after cleanup.
                rr.StartInfo.Arguments = "-m " + INMP3 + " " + OUTMP3 + " " + OUTMP3Combined;
                Console.WriteLine(rr.StartInfo.FileName + " " + rr.StartInfo.Arguments);
                rr.Start();
                rr.WaitForExit();
                rr.Dispose();
            }
            catch (Exception ex)
            {
                StackTrace t = new StackTrace(ex, true);
                Globals.report_error("Record Call: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());

            }
            // The four deletes share one try, so if one throws, the deletes after it are skipped
            // and only a single error is reported.
            try
            {
                Thread.Sleep(1000);
                Console.WriteLine("Cleaning up temporary audio files.");
                File.Delete(INWAV.Replace("\"", ""));
                File.Delete(INMP3.Replace("\"", ""));
                File.Delete(OUTWAV.Replace("\"", ""));
                File.Delete(OUTMP3.Replace("\"", ""));



            }
            catch (Exception ex)
            {
                StackTrace t = new StackTrace(ex, true);
                Globals.report_error("Record Call: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());

            }
            try
            {
                // The combined mp3 is kept either way; only transcription depends on this flag.
                if (_sttPost == true)
                {
                    try
                    {
                        Process rr = new Process();
                        rr.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        rr.StartInfo.FileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\sox.exe";
                        // The silence/reverse/silence/reverse chain trims silence from the start,
                        // flips the audio, trims again and flips back, so both leading and
                        // trailing silence are removed from <base>TTS.wav.
                        rr.StartInfo.Arguments = OUTMP3Combined + " " + OUTWAVTTS + " silence 1 0.1 0.1% reverse silence 1 0.1 0.1% reverse";

                        Console.WriteLine(rr.StartInfo.FileName + " " + rr.StartInfo.Arguments);
                        rr.Start();
                        rr.WaitForExit();
                        rr.Dispose();
                    }
                    catch (Exception ex)
                    {
                        StackTrace t = new StackTrace(ex, true);
                        Globals.report_error("loadexcluded3: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());

                    }
                    Console.WriteLine("Beginning Speech Recognition");
                    Thread.Sleep(1000);
                    // Blocks until every chunk has been transcribed or has timed out, and leaves
                    // the text in _recTextOUT.
                    STTCall(OUTWAVTTS.Replace("\"", ""));
                    // STTCall clears _recTextOUT first, so only this recording's text is saved,
                    // also on a repeated call on the same instance.
                    if (string.IsNullOrEmpty(_recTextOUT) == false)
                    {
                        Console.WriteLine("Saving Dictation");
                        // The text file takes the TTS wav name with .txt, for example
                        // "C:\temp\call1TTS.wav" becomes "C:\temp\call1TTS.txt".
                        DR.Dlib.SaveTextToFile(_recTextOUT, OUTWAVTTS.Replace(".wav", ".txt").Replace("\"", ""));
                    }


                }


            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                StackTrace t = new StackTrace(ex, true);
                Globals.report_error("Record Call: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());

            }
            Thread.Sleep(1000);
            // Errors from this delete are swallowed without any report, unlike the other cleanup
            // steps.
            try
            {
                Console.WriteLine("Cleaning up temporary TTS files.");
                File.Delete(OUTWAVTTS.Replace("\"", ""));
            }
            catch
            {
            }

        }
        /// <summary>
        /// Transcribes the combined mp3 whose name is derived from outWAV, chunk by chunk. For each
        /// chunk, it splits, converts with silence trimming, streams the audio to a fresh OUT
        /// client and waits for the handshake flag. The outer catches set the flag so the final
        /// wait cannot hang.
        /// </summary>
        public void STTCall(string outWAV)
        {
            // Text from all chunks builds up in _recTextOUT through the response handler, so it is
            // cleared once here and not per chunk.
            _recTextOUT = "";

            try
            {

                // The source file is the mix, not the wav that was passed in:
                // "C:\temp\call1TTS.wav" becomes "C:\temp\call1.mp3".
                string Orgmp3 = outWAV.Replace("TTS.wav", ".mp3").Replace("\"", "");
                try
                {
                    Console.WriteLine("Beginning STT on OUT File");
                    try

                    {

                        Process rr = new Process();
                        rr.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        rr.StartInfo.FileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\mp3splt.exe";
                        // mp3splt is expected beside the running assembly; -t splits the mix into
                        // timed chunks, which the loop below finds by the "_" suffix pattern.
                        rr.StartInfo.Arguments = "-f -t 2.0 -a \"" + Orgmp3 + "\"";
                        Console.WriteLine(rr.StartInfo.FileName + " " + rr.StartInfo.Arguments);
                        rr.Start();
                        rr.WaitForExit();
                        rr.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        StackTrace t = new StackTrace(ex, true);
                        Globals.report_error("STTCall: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());

                    }
                    Console.WriteLine(_outfolder);
                    Console.WriteLine(Orgmp3.Replace(".mp3", "").Replace(_outfolder, "") + "_*.mp3");

                    // With "C:\temp\call1.mp3" the pattern is "call1_*.mp3", searched in
                    // _outfolder only. The names are sorted so the chunks are transcribed, and
                    // their text appended, in name order. If no chunk matches, the loop body is
                    // skipped and _recTextOUT stays empty.
                    foreach (var file in Directory.GetFiles(_outfolder, Orgmp3.Replace(".mp3", "").Replace(_outfolder, "") + "_*.mp3").OrderBy(q=>q))
                    {
                        // Replace changes every ".mp3" in the path, so the wav goes next to the
                        // chunk with the same stem.
                        string Orgwav = file.Replace(".mp3", ".wav");

                        try
                        {
                            Process rr = new Process();
                            rr.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            rr.StartInfo.FileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\sox.exe";
                            // Each chunk is trimmed of leading and trailing silence with the same
                            // sox reverse idiom before it is sent.
                            rr.StartInfo.Arguments = "\"" + file + "\" \"" + Orgwav + "\" silence 1 0.1 0.1% reverse silence 1 0.1 0.1% reverse";
                            Console.WriteLine(rr.StartInfo.FileName + " " + rr.StartInfo.Arguments);
                            rr.Start();
                            rr.WaitForExit();
                            rr.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message);
                            StackTrace t = new StackTrace(ex, true);
                            Globals.report_error("STTCall: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());

                        }
                        try
                        {
                            // Cleared before the client exists so that a true value left over from
                            // the previous chunk cannot end this chunk's wait early.
                            _recTextOUTDone = false;
                            // A new client per chunk, in LongDictation mode, with the OUT handlers
                            // attached; the previous one was disposed at the end of the last pass.
                            _dataClientOUT = CreateDataRecoClientOUT(SpeechRecognitionMode.LongDictation, _recoLanguage);
                            // Sends the whole wav synchronously, header included, and calls
                            // EndAudio; results then arrive on the client's handlers, which set
                            // _recTextOUTDone.
                            SendAudioHelper(_dataClientOUT, Orgwav);
                            int i= 0;
                            // Polls once a second; after 1201 polls, about 20 minutes, the flag is
                            // forced true and the chunk is abandoned with whatever text has
                            // arrived.
                            while(_recTextOUTDone == false)
                            {
                                Console.WriteLine("Waiting for file " + file + " to Finish " + DateTime.Now.ToString());
                                Thread.Sleep(1000);
                                i++;
                                if(i>1200)
                                {
                                    _recTextOUTDone = true;
                                    Console.WriteLine("Suspending due to timeout.");
                                }
                            }
                            // Disposal errors are ignored so that cleanup and the next chunk still
                            // go ahead.
                            try
                            {
                                _dataClientOUT.Dispose();
                            }
                            catch
                            {

                            }
                            
                            // Chunk mp3 and wav are deleted after each pass; the whole mix is left
                            // in place.
                            try
                            {
                                File.Delete(file);
                                File.Delete(Orgwav);
                            }
                            catch
                            {

                            }

                        }
                        catch (Exception ex)
                        {
                            // Reached when sending fails, for example when the chunk wav could not
                            // be opened. The client is disposed here, and the loop moves on to the
                            // next chunk.
                            try { _dataClientOUT.Dispose(); } catch { }
                            Console.WriteLine(ex.Message);
                            StackTrace t = new StackTrace(ex, true);
                            Globals.report_error("STTCall: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());

                        }

                    }
                    // Set after the loop so that the wait at the end of this method falls through
                    // when there were no chunks or the last chunk threw.
                    _recTextOUTDone = true;
                }
                catch (Exception ex)
                {

                    Console.WriteLine(ex.Message);
                    _recTextOUTDone = true;
                    StackTrace t = new StackTrace(ex, true);
                    Globals.report_error("STTCall: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());

                }
            }
            catch (Exception ex)
            {
                _recTextOUTDone = true;
                Console.WriteLine(ex.Message);
                StackTrace t = new StackTrace(ex, true);
                Globals.report_error("STTCall: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());

            }
            // Pause after the chunk loop before the final flag check.
            Thread.Sleep(1000);
            // Every exit path above sets the flag, also when no chunk files were found or the last
            // send threw, so this loop, which has no timeout, ends at once.
            while (_recTextOUTDone == false)
            {
                Console.WriteLine("Waiting for STT To Finish " + DateTime.Now.ToString());
                Thread.Sleep(1000);
            }

        }
        /// <summary>
        /// Starts PlayIN on a background task and returns at once; the task is not kept, so the
        /// caller cannot wait for it or see its errors.
        /// </summary>
        public void PlaySound()
        {
            PlayIN ri = new PlayIN();

            ri._input = _input;
            // Unlike RecordCall, filename is passed without the _outfolder prefix.
            ri.filename = filename;
            Task.Factory.StartNew(() =>
            {
                ri.Start();
            });
        }
        /// <summary>
        /// Runs RecordCall's post-recording steps on an existing base path, without recording. It
        /// differs in that the IN side gets no gain and the TTS wav is made without silence
        /// trimming; cleanup failures are also written to the console.
        /// </summary>
        public void ProcessFile(string filname)
        {
            // Quotes are removed so that each path below gets one pair. A null argument stays null
            // and concatenates as empty, giving relative names such as "IN.wav" in the current
            // directory.
            filname = filname?.Replace("\"", "");
            string INWAV = "\"" + filname + "IN.wav\"";
            string OUTWAV = "\"" + filname + "OUT.wav\"";






            string INMP3 = "\"" + filname + "IN.mp3\"";
            string OUTMP3 = "\"" + filname + "OUT.mp3\"";
            string OUTMP3Combined = "\"" + filname + ".mp3\"";
            string OUTWAVTTS = "\"" + filname + "TTS.wav\"";
            try
            {
                Process rr = new Process();
                rr.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                rr.StartInfo.FileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\sox.exe";
                // No "gain +10" here, so a file processed this way mixes the IN side at its
                // recorded level.
                rr.StartInfo.Arguments = INWAV + " -r 16k -b 16 " + INMP3;
                Console.WriteLine(rr.StartInfo.FileName + " " + rr.StartInfo.Arguments);
                rr.Start();
                rr.WaitForExit();
                rr.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                StackTrace t = new StackTrace(ex, true);
                Globals.report_error("ProcessFile: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());

            }
            try
            {
                Process rr = new Process();
                rr.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                rr.StartInfo.FileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\sox.exe";
                rr.StartInfo.Arguments = OUTWAV + " -r 16k -b 16 " + OUTMP3;
                Console.WriteLine(rr.StartInfo.FileName + " " + rr.StartInfo.Arguments);
                rr.Start();
                rr.WaitForExit();
                rr.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                StackTrace t = new StackTrace(ex, true);
                Globals.report_error("ProcessFile: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());

            }

            try
            {
                Process rr = new Process();
                rr.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                rr.StartInfo.FileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\sox.exe";
                rr.StartInfo.Arguments = "-m " + INMP3 + " " + OUTMP3 + " " + OUTMP3Combined;
                Console.WriteLine(rr.StartInfo.FileName + " " + rr.StartInfo.Arguments);
                rr.Start();
                rr.WaitForExit();
                rr.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                StackTrace t = new StackTrace(ex, true);
                Globals.report_error("ProcessFile: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());

            }
            // As in RecordCall, one try covers all four deletes, so a failure skips the rest; here
            // there is no pause before deleting.
            try
            {
                File.Delete(INWAV.Replace("\"", ""));
                File.Delete(INMP3.Replace("\"", ""));
                File.Delete(OUTWAV.Replace("\"", ""));
                File.Delete(OUTMP3.Replace("\"", ""));

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                StackTrace t = new StackTrace(ex, true);
                Globals.report_error("ProcessFile: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());

            }
            try
            {
                if (_sttPost == true)
                {
                    try
                    {
                        Process rr = new Process();
                        rr.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        rr.StartInfo.FileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\sox.exe";
                        // Plain conversion of the mix to <base>TTS.wav; STTCall still works from
                        // the mix mp3 and trims each chunk itself.
                        rr.StartInfo.Arguments = OUTMP3Combined + " " + OUTWAVTTS;
                        Console.WriteLine(rr.StartInfo.FileName + " " + rr.StartInfo.Arguments);
                        rr.Start();
                        rr.WaitForExit();
                        rr.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        StackTrace t = new StackTrace(ex, true);
                        Globals.report_error("ProcessFile: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());

                    }
                    Console.WriteLine("Beginning Speech Recognition");
                    Thread.Sleep(1000);
                    STTCall(OUTWAVTTS.Replace("\"", ""));
                    if (string.IsNullOrEmpty(_recTextOUT) == false)
                    {
                        Console.WriteLine("Saving Dictation");
                        DR.Dlib.SaveTextToFile(_recTextOUT, OUTWAVTTS.Replace(".wav", ".txt").Replace("\"", ""));
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                StackTrace t = new StackTrace(ex, true);
                Globals.report_error("ProcessFile: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());

            }
            Thread.Sleep(1000);
            // Unlike RecordCall, a failure to delete the TTS wav is logged and reported.
            try
            {
                Console.WriteLine("Cleaning up temporary TTS files.");
                File.Delete(OUTWAVTTS.Replace("\"", ""));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                StackTrace t = new StackTrace(ex, true);
                Globals.report_error("ProcessFile: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());

            }


        }
        /// <summary>
        /// Transcribes an existing &lt;filename&gt;.mp3 and saves the text as
        /// &lt;filename&gt;TTS.txt. STTCall derives the mp3 from the TTS wav name, so that wav need
        /// not exist. The filename parameter hides the field of the same name.
        /// </summary>
        public void ProcessTTS(string filename)
        {
            string OUTWAVTTS = "\"" + filename + "TTS.wav\"";
            try
            {
                if (_sttPost == true)
                {
                    Console.WriteLine("Beginning Speech Recognition");
                    Thread.Sleep(1000);
                    STTCall(OUTWAVTTS.Replace("\"", ""));
                    if (string.IsNullOrEmpty(_recTextOUT) == false)
                    {
                        Console.WriteLine("Saving Dictation");
                        DR.Dlib.SaveTextToFile(_recTextOUT, OUTWAVTTS.Replace(".wav", ".txt").Replace("\"", ""));
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                StackTrace t = new StackTrace(ex, true);
                Globals.report_error("ProcessTTS: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());

            }
            Thread.Sleep(1000);
            try
            {
                Console.WriteLine("Cleaning up temporary TTS files.");
                // File.Delete does not throw when the file is missing, so this also succeeds when
                // no TTS wav was ever created.
                File.Delete(OUTWAVTTS.Replace("\"", ""));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                StackTrace t = new StackTrace(ex, true);
                Globals.report_error("ProcessTTS: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());

            }


        }
        /// <summary>
        /// System.Speech handler for OUT: each recognized phrase is appended with a trailing space;
        /// results without text are only logged, and any exception is swallowed.
        /// </summary>
        public void recognizer_SpeechRecognizedOUT(object sender, SpeechRecognizedEventArgs e)
        {
            try
            {
                if (e.Result != null && e.Result.Text != null)
                {
                    Console.WriteLine("  Recognized text =  {0}", e.Result.Text);
                    _recTextOUT = _recTextOUT + e.Result.Text + " ";
                }
                else
                {
                    Console.WriteLine("  Recognized text not available.");

                }
            }
            catch
            {

            }

        }
        /// <summary>
        /// Same as the OUT handler but fills _recTextIN.
        /// </summary>
        public void recognizer_SpeechRecognizedIN(object sender, SpeechRecognizedEventArgs e)
        {
            try
            {
                if (e.Result != null && e.Result.Text != null)
                {
                    Console.WriteLine("  Recognized text =  {0}", e.Result.Text);
                    _recTextIN = _recTextIN + e.Result.Text + " ";
                }
                else
                {
                    Console.WriteLine("  Recognized text not available.");

                }
            }
            catch
            {

            }

        }
        /// <summary>
        /// Completion handler: the details are only logged, and the done flag is set after the try
        /// so that a failure while logging still releases a waiting loop.
        /// </summary>
        public void recognizer_RecognizeCompletedOUT(object sender, RecognizeCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                {
                    Console.WriteLine("  Error encountered, {0}: {1}",
                      e.Error.GetType().Name, e.Error.Message);
                }
                if (e.Cancelled)
                {
                    Console.WriteLine("  Operation cancelled.");
                }
                if (e.InputStreamEnded)
                {
                    Console.WriteLine("  End of stream encountered.");
                }
            }
            catch
            {

            }
            _recTextOUTDone = true;
        }
        /// <summary>
        /// IN counterpart of the completion handler; it releases waits on _recTextINDone the same
        /// way.
        /// </summary>
        public void recognizer_RecognizeCompletedIN(object sender, RecognizeCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                {
                    Console.WriteLine("  Error encountered, {0}: {1}",
                      e.Error.GetType().Name, e.Error.Message);
                }
                if (e.Cancelled)
                {
                    Console.WriteLine("  Operation cancelled.");
                }
                if (e.InputStreamEnded)
                {
                    Console.WriteLine("  End of stream encountered.");
                }
            }
            catch
            {

            }

            _recTextINDone = true;
        }
        /// <summary>
        /// Streams a wav file to a data client in 4 KB reads and then signals the end of the audio.
        /// The file is opened outside the try, so a missing or locked file throws to the caller and
        /// EndAudio is not called for it.
        /// </summary>
        public void SendAudioHelper(DataRecognitionClient dataClient, string wavFileName)
        {
            // open the file 
            Console.WriteLine("Sending " + wavFileName);
            using (FileStream fileStream = new FileStream(wavFileName, FileMode.Open, FileAccess.Read))
            {
                // chunk size of 4K
                int bytesRead = 0;

                // 1024 * 4 = 4096 bytes per read.
                byte[] buffer = new byte[1024 * 4];

                try
                {
                    // A do-while is used, so the last pass sends the zero-byte read before the
                    // loop stops.
                    do
                    {
                        // read the next chunk of audio
                        bytesRead = fileStream.Read(buffer, 0, buffer.Length);

                        // send the audio chunk to the opened data client
                        dataClient.SendAudio(buffer, bytesRead);
                    }
                    while (bytesRead > 0);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    StackTrace t = new StackTrace(ex, true);
                    Globals.report_error("SendAudioHelper: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());

                }
                finally
                {
                    // we are done sending the audio data. Tell the speech recognition 
                    // service to finalize the recognition result. 
                    dataClient.EndAudio();
                }
            }
        }
        /// <summary>
        /// A conversation error ends the IN wait; the error itself is not recorded.
        /// </summary>
        public void OnConversationErrorHandlerIN(object sender, SpeechErrorEventArgs e)
        {

            _recTextINDone = true;
        }
        /// <summary>
        /// Ends the OUT wait on a conversation error, so STTCall moves on to the next chunk instead
        /// of polling until the timeout.
        /// </summary>
        public void OnConversationErrorHandlerOUT(object sender, SpeechErrorEventArgs e)
        {

            _recTextOUTDone = true;
        }
        /// <summary>
        /// Builds an IN client with the subscription key and attaches the IN response, error,
        /// partial-result and intent handlers; only this client gets the intent handler.
        /// </summary>
        public DataRecognitionClient CreateDataRecoClientIN(SpeechRecognitionMode recoMode, string recoLanguage)
        {
            Console.WriteLine("Registering In Dataclient");
            DataRecognitionClient dataClient = SpeechRecognitionServiceFactory.CreateDataClient(
                recoMode,
                recoLanguage,
                this.SubscriptionKey);
            dataClient.OnResponseReceived += IntentDataClient_OnResponseReceived;
            dataClient.OnConversationError += OnConversationErrorHandlerIN;
            dataClient.OnPartialResponseReceived += OnPartialResponseReceivedHandlerIN;
            dataClient.OnIntent += OnIntentHandler;
            return dataClient;
        }
        /// <summary>
        /// Builds an OUT client; the two handlers on OnConversationError both run, one setting
        /// _recTextOUTDone and one logging the error code and text.
        /// </summary>
        public DataRecognitionClient CreateDataRecoClientOUT(SpeechRecognitionMode recoMode, string recoLanguage)
        {
            Console.WriteLine("Registering Out Dataclient");
            DataRecognitionClient dataClient = SpeechRecognitionServiceFactory.CreateDataClient(
                recoMode,
                recoLanguage,
                this.SubscriptionKey);
            dataClient.OnResponseReceived += IntentDataClient_OnResponseReceived2;
            dataClient.OnConversationError += OnConversationErrorHandlerOUT;
            dataClient.OnPartialResponseReceived += OnPartialResponseReceivedHandlerOUT;
            dataClient.OnConversationError += DataClient_OnConversationError;
            return dataClient;
        }

        /// <summary>
        /// Logging only; the OUT done flag is set by OnConversationErrorHandlerOUT, which is
        /// attached to the same event.
        /// </summary>
        private void DataClient_OnConversationError(object sender, SpeechErrorEventArgs e)
        {
            Console.WriteLine(e.SpeechErrorCode.ToString() + " - " + e.SpeechErrorText);
        }

        /// <summary>
        /// Response handler for the IN client: end-of-dictation statuses and errors set
        /// _recTextINDone, and any other status appends the phrases to _recTextIN.
        /// </summary>
        public void IntentDataClient_OnResponseReceived(object sender, SpeechResponseEventArgs e)
        {
            try
            {
                Console.WriteLine(e.PhraseResponse.RecognitionStatus.ToString());
                // The single | evaluates both comparisons, and for two bools it gives the same
                // result as ||. Statuses other than these two and RecognitionError, such as
                // NoMatch, fall through and append whatever results they carry.
                if (e.PhraseResponse.RecognitionStatus == RecognitionStatus.EndOfDictation | e.PhraseResponse.RecognitionStatus == RecognitionStatus.DictationEndSilenceTimeout)
                {
                    Console.WriteLine("End of Dictation");
                    _recTextINDone = true;
                }
                else if (e.PhraseResponse.RecognitionStatus == RecognitionStatus.RecognitionError)
                {
                    Console.WriteLine("Recognition Error" + e.PhraseResponse.Results.ToString());
                    _recTextINDone = true;
                }
                else
                {
                    // Appends the text of each phrase.
                    _recTextIN = _recTextIN + string.Join(" ", e.PhraseResponse.Results.Select(r => r.DisplayText)) + " ";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                StackTrace t = new StackTrace(ex, true);
                Globals.report_error("IntentDataClient_OnResponseReceived: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());

            }
        }
        /// <summary>
        /// Response handler for the OUT client. End and silence statuses, NoMatch, a status reading
        /// "611" and RecognitionError all set _recTextOUTDone. Any other status appends one line
        /// per result to _recTextOUT.
        /// </summary>
        public void IntentDataClient_OnResponseReceived2(object sender, SpeechResponseEventArgs e)
        {
            Console.WriteLine(e.PhraseResponse.RecognitionStatus.ToString());
            try
            {
                // Enum ToString gives a member name for defined values and digits otherwise, so
                // the "611" comparison can only match a status value that has no named member.
                if (e.PhraseResponse.RecognitionStatus == RecognitionStatus.EndOfDictation | e.PhraseResponse.RecognitionStatus == RecognitionStatus.DictationEndSilenceTimeout | e.PhraseResponse.RecognitionStatus == RecognitionStatus.InitialSilenceTimeout | e.PhraseResponse.RecognitionStatus.ToString() == "611" | e.PhraseResponse.RecognitionStatus == RecognitionStatus.NoMatch)
                {
                    Console.WriteLine("End of Dictation");
                    _recTextOUTDone = true;
                }
                else if (e.PhraseResponse.RecognitionStatus == RecognitionStatus.RecognitionError)
                {
                    Console.WriteLine("Recognition Error" + e.PhraseResponse.Results.ToString());
                    _recTextOUTDone = true;
                }
                else
                {
                    // Each result has its own try, so one failing item is skipped and the rest of
                    // the response is still appended.
                    for (int i = 0; i < e.PhraseResponse.Results.Length; i++)
                    {
                        try
                        {
                            Console.WriteLine("[{0}] Confidence={1}, Text=\"{2}\"",
                              i, e.PhraseResponse.Results[i].Confidence, e.PhraseResponse.Results[i].DisplayText);
                            _recTextOUT = _recTextOUT + e.PhraseResponse.Results[i].DisplayText + "\r\n";
                        }
                        catch
                        {

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                StackTrace t = new StackTrace(ex, true);
                Globals.report_error("IntentDataClient_OnResponseReceived2: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());

            }
        }
        public void OnPartialResponseReceivedHandlerIN(object sender, PartialSpeechResponseEventArgs e)
        {
            try
            {
                // Partial IN results are logged only, so just final phrases reach _recTextIN.
                Console.WriteLine(e.PartialResult);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                StackTrace t = new StackTrace(ex, true);
                Globals.report_error("OnPartialResponseReceived: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());

            }
        }
        /// <summary>
        /// Partial OUT hypotheses are only logged, so _recTextOUT holds final phrases only.
        /// </summary>
        public void OnPartialResponseReceivedHandlerOUT(object sender, PartialSpeechResponseEventArgs e)
        {
            try
            {
                Console.WriteLine(e.PartialResult);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                StackTrace t = new StackTrace(ex, true);
                Globals.report_error("OnPartialResponseReceived: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());

            }
        }
        /// <summary>
        /// Attached only to IN clients; it prints the intent payload and changes no state.
        /// </summary>
        public void OnIntentHandler(object sender, SpeechIntentEventArgs e)
        {
            Console.WriteLine("--- Intent received by OnIntentHandler() ---");
            Console.WriteLine("{0}", e.Payload);
            Console.WriteLine();
        }

    }
}
