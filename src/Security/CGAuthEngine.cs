using System;
using System.Security.Cryptography;
using System.Text;

namespace ProxSuitePRO.Security
{
    public static class CGAuthEngine
    {
        /// <summary>
        /// A stable fingerprint of this machine: the SHA-256 of its identity values (machine name,
        /// processor count, OS platform, system folder), shown as 16 upper-case hex digits in
        /// groups of four. The same on every call.
        /// </summary>
        public static string GetHardwareId()
        {
            string identity = string.Join("|", Environment.MachineName, Environment.ProcessorCount,
                Environment.OSVersion.Platform, Environment.Is64BitOperatingSystem,
                Environment.GetFolderPath(Environment.SpecialFolder.System));
            using (var sha = SHA256.Create())
            {
                string hex = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(identity))).Replace("-", "");
                return string.Format("{0}-{1}-{2}-{3}", hex.Substring(0, 4), hex.Substring(4, 4), hex.Substring(8, 4), hex.Substring(12, 4));
            }
        }
    }
}
