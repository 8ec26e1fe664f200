/*
 * Appends each non-clean finding as one JSON object per line to a shared file under the
 * machine-wide application data folder. One lock serializes writes so concurrent callers cannot
 * interleave lines, and write failures are swallowed so callers never see them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace ProxSuitePRO.Engines
{
    public static class SiemLogWriter
    {
        // Thread-safe locking object for concurrent log writing
        private static readonly object _sync = new object();

        /// <summary>
        /// Recomputed on every access and creates the ProxSuite folder if it is missing, so even
        /// GetLiveLogPath callers get the directory created.
        /// </summary>
        private static string LogPath
        {
            get
            {
                string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string logDir = Path.Combine(programData, "ProxSuite");
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }
                return Path.Combine(logDir, "events.jsonl");
            }
        }

        public static void AppendToLiveLog(FindingItem finding)
        {
            // ONLY log actual threats; clean audits are not written
            if (finding == null || finding.Severity == "CLEAN") return;

            lock (_sync)
            {
                try
                {
                    var payload = new Dictionary<string, object>
                    {
                        { "@timestamp", DateTime.UtcNow.ToString("o") },
                        { "host", Environment.MachineName },
                        { "module", finding.Module },
                        { "severity", finding.Severity },
                        { "pid", finding.Pid ?? 0 },
                        { "target", finding.Target },
                        { "details", finding.Details }
                    };

                    // The trailing newline keeps one record per line.
                    File.AppendAllText(LogPath, new JavaScriptSerializer().Serialize(payload) + Environment.NewLine, Encoding.UTF8);
                }
                catch
                {
                    // Logging failures are ignored
                }
            }
        }

        public static string GetLiveLogPath()
        {
            return LogPath;
        }
    }
}
