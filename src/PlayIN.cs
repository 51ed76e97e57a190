using System;
using System.Diagnostics;
using CSCore;
using CSCore.CoreAudioAPI;
using CSCore.Codecs.WAV;
using CSCore.SoundOut;

namespace PelneRia
{
    /// <summary>
    /// Plays the WAV file at filename on the render device whose friendly name contains _input. Any
    /// exception, such as a missing file or failed initialization, is reported through
    /// Globals.report_error.
    /// </summary>
    class PlayIN
    {
        public string filename = "";
        public string _input = "";

        internal void Start()
        {
            try
            {
                using (WasapiOut soundOut = new WasapiOut())
                {
                    MMDeviceEnumerator deviceEnumerator = new MMDeviceEnumerator();
                    MMDeviceCollection mmdevices = deviceEnumerator.EnumAudioEndpoints(DataFlow.Render, DeviceState.Active);

                    foreach (MMDevice mmdevice in mmdevices)
                    {
                        // The last matching device wins. An empty _input matches every name, and
                        // if nothing matches, the default device stays in use.
                        if (mmdevice.FriendlyName.Contains(_input) && mmdevice.DeviceState == DeviceState.Active)
                        {
                            soundOut.Device = mmdevice;
                        }
                    }
                    mmdevices.Dispose();
                    deviceEnumerator.Dispose();

                    //create a source, in this case a wavefile
                    IWaveSource soundSource = new WaveFileReader(filename);

                    //open the source
                    soundOut.Initialize(soundSource);

                    //play the audio
                    soundOut.Play();

                    // Disposing soundOut stops the playback, so wait here until it has ended.
                    while (soundOut.PlaybackState == PlaybackState.Playing)
                        System.Threading.Thread.Sleep(100);
                    soundSource.Dispose();
                }
            }
            catch (Exception ex)
            {
                StackTrace t = new StackTrace(ex, true);
                Globals.report_error("PlayIN: An Error was trapped in Bridge Call Recorder.\r\n" + t.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());
            }
        }
    }
}
