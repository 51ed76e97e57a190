/*
 * Records audio from the active capture device whose friendly name contains _input into the WAV
 * file filename + "IN.wav". Start blocks its caller. It picks the device, initializes capture,
 * writes each DataAvailable buffer to the file, and polls _done until another thread sets it.
 * Errors are passed to Globals.report_error.
 */
using System;
using System.Diagnostics;
using CSCore;
using CSCore.CoreAudioAPI;
using CSCore.Codecs.WAV;
using CSCore.SoundIn;

namespace PelneRia
{
    class RecordIN
    {
        public string filename = "";
        /// <summary>
        /// Another thread sets this to true to end the recording. Start checks it every 100 ms, so
        /// stopping can lag by up to about that long.
        /// </summary>
        public bool _done = false;
        /// <summary>
        /// Substring matched against device friendly names. An empty string matches every name.
        /// </summary>
        public string _input = "";

        internal void Start()
        {
            try
            {
                using (WasapiCapture soundIn = new WasapiCapture())
                {
                    MMDeviceEnumerator deviceEnumerator = new MMDeviceEnumerator();
                    MMDeviceCollection mmdevices = deviceEnumerator.EnumAudioEndpoints(DataFlow.Capture, DeviceState.Active);

                    // Each match overwrites the previous one, so the last matching device wins.
                    // With no match, soundIn.Device is left unchanged.
                    foreach (MMDevice mmdevice in mmdevices)
                    {
                        if (mmdevice.FriendlyName.Contains(_input) && mmdevice.DeviceState == DeviceState.Active)
                        {
                            soundIn.Device = mmdevice;
                        }
                    }
                    mmdevices.Dispose();
                    deviceEnumerator.Dispose();

                    //initialize the soundIn instance
                    soundIn.Initialize();

                    // Appends "IN.wav" to filename, so "call7" becomes "call7IN.wav". The header
                    // takes soundIn.WaveFormat as read after Initialize.
                    using (WaveWriter w = new WaveWriter(filename + "IN.wav", soundIn.WaveFormat))
                    {
                        //register an event handler for the DataAvailable event of
                        //the soundIn instance.
                        //Keep in mind that the DataAvailable event is fired in a separate thread
                        //in most cases, so think thread safety
                        soundIn.DataAvailable += (s, e) =>
                        {
                            // Write errors are caught and dropped so they do not escape on the
                            // event thread, and that buffer is lost.
                            try { w.Write(e.Data, e.Offset, e.ByteCount); } catch { }
                        };

                        //start recording
                        soundIn.Start();

                        while (!_done)
                            System.Threading.Thread.Sleep(100);

                        //stop recording
                        soundIn.Stop();

                        //as always: dispose the source
                        soundIn.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Frame 0 is the method that threw. Line and column come out as 0 when no debug
                // symbols are available.
                StackTrace t = new StackTrace(ex, true);
                Globals.report_error("RecordIN: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());
            }
        }
    }
}
