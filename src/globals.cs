/*
 * Sends status and error messages to the console and to the Windows Application event log under
 * one fixed source name, creating that source the first time it is missing. Both methods share the
 * same filter, source and event ID and differ only in entry type, and any failure is silently
 * swallowed.
 */
namespace PelneRia
{
    using System.Diagnostics;
    using System;
    using CSCore.Codecs.WAV;
    using CSCore;
    using CSCore.Codecs;
    using System.Speech.Recognition;
    using System.Net.Sockets;
    using System.Security.Cryptography.X509Certificates;

    internal class Globals
    {
        public static void report_error(string msg)
        {
            try
            {
                    // A message containing this marker text is dropped entirely, neither printed
                    // nor logged; a null msg throws here and the catch discards it.
                    if (!msg.Contains("GetStream23423"))
                    {
                        System.Console.WriteLine(msg);

                        string eventSource = "Bridge Call Recorder";
                        string eventLog = "Application";

                        // If creating the source fails, the catch swallows it after the console
                        // line has already been printed, so the message reaches only the console.
                        if (!EventLog.SourceExists(eventSource))
                        {
                            EventLog.CreateEventSource(eventSource, eventLog);
                        }
                        // Logged as a Warning with event ID 8675, the same ID report_info uses, so
                        // only the entry type separates the two in the log.
                        EventLog.WriteEntry(eventSource, msg, EventLogEntryType.Warning, 8675);
                    }

            }

            catch 
            {
            }
        }

        public static void report_info(string msg)
        {
            try
            {
                    // This marker differs from report_error's, so text filtered out by one method
                    // can still pass through the other.
                    if (!msg.Contains("GetStream234234"))

                    {
                        Console.WriteLine(msg);
                        string eventSource = "Bridge Call Recorder";
                        string eventLog = "Application";

                        if (!EventLog.SourceExists(eventSource))
                        {
                            EventLog.CreateEventSource(eventSource, eventLog);
                        }
                        EventLog.WriteEntry(eventSource, msg, EventLogEntryType.Information, 8675);
                    }

            }

            catch 
            {
            }
        }
    }
}
