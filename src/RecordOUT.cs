/*
 * Records what is being played on the active render device whose friendly name contains _output,
 * using loopback capture, into filename + "OUT.wav". Start blocks until _done is set. It selects
 * the device, initializes, streams DataAvailable buffers into a WaveWriter, then stops. Failures
 * go to Globals.report_error.
 */
using System;
using System.Diagnostics;
using CSCore;
using CSCore.CoreAudioAPI;
using CSCore.Codecs.WAV;
using CSCore.SoundIn;

namespace PelneRia
{
    class RecordOUT
    {
        public string filename = "";
        /// <summary>
        /// Set to true from another thread to stop recording. The wait loop polls it every 100 ms.
        /// </summary>
        public bool _done = false;
        public string _output = "";

        internal void Start()
        {
            try
            {
                // Loopback capture records a playback device's output, which is why render
                // endpoints are enumerated below rather than capture endpoints.
                using (WasapiCapture soundIn = new WasapiLoopbackCapture())
                {
                    MMDeviceEnumerator deviceEnumerator = new MMDeviceEnumerator();
                    MMDeviceCollection mmdevices = deviceEnumerator.EnumAudioEndpoints(DataFlow.Render, DeviceState.Active);

                    // The last device whose name contains _output is kept. An empty _output
                    // matches every active render device.
                    foreach (MMDevice mmdevice in mmdevices)
                    {
                        if (mmdevice.FriendlyName.Contains(_output) && mmdevice.DeviceState == DeviceState.Active)
                        {
                            soundIn.Device = mmdevice;
                        }
                    }
                    mmdevices.Dispose();
                    deviceEnumerator.Dispose();

                    //initialize the soundIn instance
                    soundIn.Initialize();

                    // "call7" becomes "call7OUT.wav", written in the capture's format as read
                    // after Initialize.
                    using (WaveWriter w = new WaveWriter(filename + "OUT.wav", soundIn.WaveFormat))
                    {
                        //register an event handler for the DataAvailable event of
                        //the soundIn instance.
                        //Keep in mind that the DataAvailable event is fired in a separate thread
                        //in most cases, so think thread safety
                        soundIn.DataAvailable += (s, e) =>
                        {
                            // Exceptions from Write are swallowed, so the affected buffer is
                            // dropped and capture continues.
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
                StackTrace t = new StackTrace(ex, true);
                // The message names the method, line and column of the frame where the exception
                // was thrown.
                Globals.report_error("RecordOUT: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());
            }
        }
    }
}
