using System;
using System.Diagnostics;
using System.IO;

namespace ProxSuitePRO.Tests
{
    static class Cli
    {
        // Runs a CLI mode of ProxSuitePRO.exe as a child process (one extra environment variable
        // optional) and returns its output; the live log is put back as it was.
        internal static string Run(string args, string envName = null, string envValue = null)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ProxSuite");
            string log = Path.Combine(dir, "events.jsonl");
            bool hadDir = Directory.Exists(dir);
            byte[] before = File.Exists(log) ? File.ReadAllBytes(log) : null;
            var psi = new ProcessStartInfo("mono", "ProxSuitePRO.exe " + args) { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (envName != null) psi.EnvironmentVariables[envName] = envValue;
            try { using (var p = Process.Start(psi)) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o; } }
            finally
            {
                if (before != null) File.WriteAllBytes(log, before);
                else if (!hadDir) { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
                else File.Delete(log);
            }
        }
    }
}
