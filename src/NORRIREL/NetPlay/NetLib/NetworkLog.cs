/*
 * Formats each entry as local time, type and text, drops the types masked by IgnoreTypes, writes
 * the rest to the debug output and, if enabled, appends them to a file, HTML-encoded for web file
 * names.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace NORRIREL.NetPlay.NetLib
{
    /// <summary>
    /// Log of network activity; written to OutputFileName (as HTML lines when the name
    /// ends with .htm or .html) when IsOutputToFileEnabled is set
    /// </summary>
    public class NetworkLog
    {
        /// <summary>
        /// Bit mask of types to drop; by default Verbose and Debug entries are skipped while Info
        /// and Error are kept.
        /// </summary>
        public NetworkLogEntryTypes IgnoreTypes = NetworkLogEntryTypes.Verbose | NetworkLogEntryTypes.Debug;
        public bool IsOutputToFileEnabled;
        public string OutputFileName = "NetLog.html";

        public void Info(string msg)
        {
            Write(NetworkLogEntryTypes.Info, msg);
        }

        public void Error(string msg)
        {
            Write(NetworkLogEntryTypes.Error, msg);
        }

        private void Write(NetworkLogEntryTypes type, string msg)
        {
            // Any shared bit skips the entry; for example, Error against the default mask gives 0,
            // so it is written.
            if ((IgnoreTypes & type) != 0)
                return;

            string line = DateTime.Now.ToString("HH:mm:ss.fff") + " " + type.ToString() + ": " + msg;
            Debug.WriteLine(line);

            if (IsOutputToFileEnabled && !string.IsNullOrEmpty(OutputFileName))
            {
                if (OutputFileName.EndsWith(".htm", StringComparison.OrdinalIgnoreCase) || OutputFileName.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                {
                    // Encoding keeps characters such as < in messages from being read as markup.
                    line = (type == NetworkLogEntryTypes.Error ? "<b>" + WebUtility.HtmlEncode(line) + "</b>" : WebUtility.HtmlEncode(line)) + "<br/>";
                }

                try
                {
                    File.AppendAllText(OutputFileName, line + Environment.NewLine);
                }
                catch (Exception)
                {
                    // the log must never break the game
                }
            }
        }
    }
}
