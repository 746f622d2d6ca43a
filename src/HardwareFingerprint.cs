/*
 * Builds a per-machine ID from the processor ID, the motherboard serial, the first disk serial and
 * the machine name, joined with "|". It hashes them with SHA-256 and keeps 24 hex characters
 * behind "DEV-", giving a 28-character string. The result is cached in a static field after the
 * first call, so WMI is queried at most once per process.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace CarePulse
{
    public static class HardwareFingerprint
    {
        private static string _cachedId;

        public static string GetDeviceId()
        {
            if (!string.IsNullOrEmpty(_cachedId))
            {
                return _cachedId;
            }

            try
            {
                StringBuilder sb = new StringBuilder();
                // An unreadable WMI value becomes "UNKNOWN". One failed query therefore changes
                // the ID but does not stop it from being built.
                sb.Append(GetWmiProperty("Win32_Processor", "ProcessorId"));
                sb.Append("|");
                sb.Append(GetWmiProperty("Win32_BaseBoard", "SerialNumber"));
                sb.Append("|");
                sb.Append(GetWmiProperty("Win32_DiskDrive", "SerialNumber"));
                sb.Append("|");
                sb.Append(Environment.MachineName);

                string rawId = sb.ToString();
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawId));
                    StringBuilder builder = new StringBuilder(hashBytes.Length * 2);
                    foreach (byte b in hashBytes)
                    {
                        builder.AppendFormat("{0:x2}", b);
                    }
                    _cachedId = "DEV-" + builder.ToString().Substring(0, 24).ToUpper();
                    return _cachedId;
                }
            }
            catch
            {
                // Reached only if something outside GetWmiProperty throws. The random GUID-based
                // ID is cached, so it stays the same for this process only.
                _cachedId = "DEV-" + Guid.NewGuid().ToString("N").Substring(0, 24).ToUpper();
                return _cachedId;
            }
        }

        private static string GetWmiProperty(string wmiClass, string prop)
        {
            try
            {
                using (ManagementClass searcher = new ManagementClass(wmiClass))
                {
                    using (ManagementObjectCollection collection = searcher.GetInstances())
                    {
                        // Returns the first instance whose property is non-null. On a machine with
                        // several disks, only the first listed disk's serial is used.
                        foreach (ManagementObject mo in collection)
                        {
                            object value = mo[prop];
                            if (value != null)
                            {
                                return value.ToString().Trim();
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return "UNKNOWN";
        }
    }
}
