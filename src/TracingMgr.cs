/*
 * Builds the TraceSource that the server logs through, adding a console listener, a log-file
 * listener or both according to TraceWhere flags. The trace level comes from the ServiceDebugLevel
 * switch, which SourceSwitch reads from the application configuration.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace DNSSPServer
{
    class TracingMgr
    {
        /// <summary>
        /// Bit flags that can be combined with |; None adds no listener.
        /// </summary>
        public enum TraceWhere
        {
            None = 0,
            Console = 0x1,
            Logfile = 0x2,
        };

        private const string sLogFileName = "spserver.log";

        public static TraceSource Initialize(TraceWhere where)
        {
            SourceSwitch dgnTrace = new SourceSwitch("ServiceDebugLevel");
            TraceSource dgnSource = new TraceSource("SPService");
            dgnSource.Switch = dgnTrace;
            
            // Add trace listeners
            if ((where & TraceWhere.Console) != 0)
                dgnSource.Listeners.Add(new ConsoleTraceListener());
            
            if ((where & TraceWhere.Logfile) != 0)
            {
                // determine where the logfile will go - we need write access to the destination file
                // Write it to %TEMP%
                string sTempDir = Environment.GetEnvironmentVariable("TEMP");
                string sTempFile;
                if (sTempDir != "")
                    sTempFile = sTempDir + "\\" + sLogFileName;
                else
                    sTempFile = sLogFileName;
                // FileMode.Create truncates an existing log, so each start begins a fresh file.
                FileStream dgnLogFile = new FileStream(sTempFile, FileMode.Create);
                
                TextWriterTraceListener dgnLogListener = new TextWriterTraceListener(dgnLogFile);
                
                // The cast yields null if the listener's writer is not a StreamWriter, and
                // AutoFlush is then left as it is.
                StreamWriter writer = dgnLogListener.Writer as StreamWriter;
                if (writer != null)
                    writer.AutoFlush = true;
                
                dgnSource.Listeners.Add(dgnLogListener);
            }
            // Display the data and the Date
            foreach (TraceListener listener  in dgnSource.Listeners)
                listener.TraceOutputOptions |= System.Diagnostics.TraceOptions.DateTime;
           
            return dgnSource;
        }
    }
}
