/*
 * Persists and checks the login session that lets the app start without signing in. SessionData
 * carries the signed certificate, licence details and timestamps, and its methods check the
 * certificate, the device binding and the 7-day offline grace. SessionManager stores that data as
 * JSON encrypted with DPAPI for the current Windows user and reads it back with a device check. It
 * also deletes it and appends events to auth.log. SaveSession and LoadValidSession must use the
 * same key names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace CarePulse
{
    /// <summary>
    /// Its dates are compared against DateTime.UtcNow. A LastRunUtc equal to DateTime.MinValue
    /// means no run has been recorded.
    /// </summary>
    public class SessionData
    {
        public string CertificatePayloadJson { get; set; }
        public string CertificateSignature { get; set; }
        public int LicenseId { get; set; }
        public string LicenseType { get; set; }
        public string Username { get; set; }
        public string FullName { get; set; }
        public string LicenseKeyMasked { get; set; }
        public string DeviceHash { get; set; }
        public DateTime IssuedAt { get; set; }
        public DateTime ExpiryDate { get; set; }
        public DateTime VerifiedAtUtc { get; set; }
        public DateTime LastRunUtc { get; set; }
        public int DaysLeft { get; set; }

        /// <summary>
        /// Returns true only when every check passes. On false, error holds the text that Main
        /// shows to the user and writes to auth.log.
        /// </summary>
        public bool VerifyCertificateLocally(out string error)
        {
            error = null;
            // Offline lifetime licences skip certificate signature (authorized via secure encrypted session)
            if (LicenseType == "OFFLINE_LIFETIME" || CertificateSignature == "OFFLINE_AUTHORIZED")
            {
                // Device IDs are compared ignoring case, so "dev-abc" matches "DEV-ABC".
                if (!string.Equals(DeviceHash, HardwareFingerprint.GetDeviceId(), StringComparison.OrdinalIgnoreCase))
                {
                    error = "Device verification failed: Session is bound to another PC.";
                    return false;
                }
                if (DateTime.UtcNow > ExpiryDate)
                {
                    error = "License validity period has ended.";
                    return false;
                }
                return true;
            }

            // For cloud-issued annual/trial licences, verify Ed25519 certificate signature cryptographically
            if (string.IsNullOrEmpty(CertificatePayloadJson) || string.IsNullOrEmpty(CertificateSignature))
            {
                error = "Application certificate invalid: Missing certificate payload or signature.";
                return false;
            }

            try
            {
                // A malformed base64 key or signature throws FormatException, which the catch
                // below turns into an error message. A key or signature of the wrong decoded
                // length makes Verify return false, which gives the mismatch error.
                byte[] pubKey = Convert.FromBase64String(AppConfig.Ed25519PublicKeyBase64);
                byte[] message = Encoding.UTF8.GetBytes(CertificatePayloadJson);
                byte[] signature = Convert.FromBase64String(CertificateSignature);

                // The signature covers the UTF-8 bytes of the payload JSON exactly as stored. Any
                // re-serialisation or reformatting of CertificatePayloadJson therefore makes
                // verification fail.
                bool isValidSig = Ed25519Verifier.Verify(pubKey, message, signature);
                if (!isValidSig)
                {
                    error = "Application certificate invalid: Cryptographic signature mismatch.";
                    return false;
                }

                // Verify Device Binding
                if (!string.Equals(DeviceHash, HardwareFingerprint.GetDeviceId(), StringComparison.OrdinalIgnoreCase))
                {
                    error = "Device verification failed: Certificate is bound to a different machine.";
                    return false;
                }

                // Verify Expiry
                if (DateTime.UtcNow > ExpiryDate)
                {
                    error = "Application certificate expired: License validity period has ended.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = "Application certificate invalid: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns false if the clock reads earlier than VerifiedAtUtc, or earlier than LastRunUtc
        /// when a last run is recorded. The MinValue test skips that second comparison for sessions
        /// with no recorded run.
        /// </summary>
        public bool IsWithinOfflineGracePeriod()
        {
            DateTime now = DateTime.UtcNow;
            // Detect local clock tampering (system clock set backwards)
            if (now < VerifiedAtUtc || (LastRunUtc != DateTime.MinValue && now < LastRunUtc))
            {
                return false; // Clock manipulated!
            }

            // For example, 6.5 days since verification gives true and 7.2 days gives false, while
            // exactly 7.0 still passes. The check above already keeps this difference
            // non-negative.
            double daysSinceVerified = (now - VerifiedAtUtc).TotalDays;
            return daysSinceVerified >= 0 && daysSinceVerified <= 7;
        }

        /// <summary>
        /// Counts whole elapsed days by truncation. For example, 2.9 days since verification gives
        /// elapsed 2 and 5 days left, and from 7 days onward it returns 0. A clock earlier than
        /// VerifiedAtUtc also returns 0.
        /// </summary>
        public int OfflineDaysRemaining()
        {
            DateTime now = DateTime.UtcNow;
            if (now < VerifiedAtUtc) return 0;
            int elapsed = (int)(now - VerifiedAtUtc).TotalDays;
            return Math.Max(0, 7 - elapsed);
        }
    }

    public static class SessionManager
    {
        /// <summary>
        /// Creates %LOCALAPPDATA%\CarePulse if it is missing, even when the caller only reads, so
        /// the returned path can be written to directly.
        /// </summary>
        public static string GetSessionFilePath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string carepulseDir = Path.Combine(appData, "CarePulse");
            if (!Directory.Exists(carepulseDir))
            {
                Directory.CreateDirectory(carepulseDir);
            }
            return Path.Combine(carepulseDir, "session.dat");
        }

        /// <summary>
        /// Keeps only the leading segments. "abcd-efgh-ijkl-mnop" becomes "ABCD-EFGH-****-****",
        /// "ABCD-EFGHIJ" becomes "ABCD-****-****" and "ABCDEFGHIJ" becomes "ABCD-****". Any key of
        /// 8 characters or fewer after trimming becomes "****".
        /// </summary>
        public static string MaskLicenseKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return "****";
            string upperKey = key.Trim().ToUpper();
            if (upperKey.Length <= 8) return "****";
            
            if (upperKey.Contains("-"))
            {
                string[] parts = upperKey.Split('-');
                if (parts.Length >= 4)
                {
                    return parts[0] + "-" + parts[1] + "-****-****";
                }
                return parts[0] + "-****-****";
            }
            return upperKey.Substring(0, 4) + "-****";
        }

        /// <summary>
        /// Appends one line per event with a UTC timestamp and the current device ID, and swallows
        /// every exception. The first call in a process may trigger the WMI queries behind
        /// GetDeviceId.
        /// </summary>
        public static void WriteAuthLog(string evt, string user = "", string detail = "")
        {
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string carepulseDir = Path.Combine(appData, "CarePulse");
                if (!Directory.Exists(carepulseDir))
                {
                    Directory.CreateDirectory(carepulseDir);
                }
                string logPath = Path.Combine(carepulseDir, "auth.log");
                string line = string.Format("[{0}] EVENT={1} USER={2} DEVICE={3} DETAIL={4}\r\n",
                    DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                    evt,
                    user,
                    HardwareFingerprint.GetDeviceId(),
                    detail
                );
                File.AppendAllText(logPath, line, Encoding.UTF8);
            }
            catch { } // Never crash program due to logs
        }

        public static void SaveSession(SessionData session)
        {
            try
            {
                // These keys must match the ones LoadValidSession reads. Dates use the round-trip
                // "o" format so that their Kind and full precision survive, and a MinValue
                // LastRunUtc reads back as MinValue.
                Dictionary<string, object> data = new Dictionary<string, object>
                {
                    { "cert_json", session.CertificatePayloadJson },
                    { "cert_sig", session.CertificateSignature },
                    { "license_id", session.LicenseId },
                    { "license_type", session.LicenseType },
                    { "username", session.Username },
                    { "full_name", session.FullName },
                    { "license_key_masked", session.LicenseKeyMasked },
                    { "device_hash", session.DeviceHash },
                    { "issued_at", session.IssuedAt.ToString("o") },
                    { "expiry_date", session.ExpiryDate.ToString("o") },
                    { "verified_at_utc", session.VerifiedAtUtc.ToString("o") },
                    { "last_run_utc", session.LastRunUtc.ToString("o") },
                    { "days_left", session.DaysLeft }
                };

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                string jsonStr = serializer.Serialize(data);
                byte[] jsonBytes = Encoding.UTF8.GetBytes(jsonStr);

                // Windows DPAPI encryption scoped to CurrentUser
                byte[] protectedBytes = ProtectedData.Protect(jsonBytes, null, DataProtectionScope.CurrentUser);
                // The file is overwritten as a whole. Any failure is swallowed, so callers get no
                // sign that the session was not saved.
                File.WriteAllBytes(GetSessionFilePath(), protectedBytes);
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the file is missing or cannot be decrypted for this Windows user. It
        /// also returns null when the content fails to parse or the stored device ID differs from
        /// this machine's. A stored date that DateTime.Parse rejects likewise ends in null through
        /// the catch.
        /// </summary>
        public static SessionData LoadValidSession()
        {
            try
            {
                string path = GetSessionFilePath();
                if (!File.Exists(path)) return null;

                byte[] protectedBytes = File.ReadAllBytes(path);
                byte[] jsonBytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                string jsonStr = Encoding.UTF8.GetString(jsonBytes);

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                var data = serializer.Deserialize<Dictionary<string, object>>(jsonStr);

                string deviceHash = data.ContainsKey("device_hash") ? data["device_hash"].ToString() : "";
                // This comparison is exact and case-sensitive, unlike the one in
                // VerifyCertificateLocally. A session without device_hash compares "" and is
                // rejected.
                if (deviceHash != HardwareFingerprint.GetDeviceId())
                {
                    // Device ID changed / session copied from another PC => Reject
                    return null;
                }

                DateTime lastRun = DateTime.MinValue;
                if (data.ContainsKey("last_run_utc") && data["last_run_utc"] != null)
                {
                    // TryParse leaves lastRun at DateTime.MinValue on failure, which the grace
                    // check treats as no recorded run.
                    DateTime.TryParse(data["last_run_utc"].ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out lastRun);
                }

                // Missing keys fall back to defaults, among them licence type "ANNUAL", an expiry
                // one year from now, VerifiedAtUtc set to now and 365 days left.
                return new SessionData
                {
                    CertificatePayloadJson = data.ContainsKey("cert_json") ? data["cert_json"].ToString() : "",
                    CertificateSignature = data.ContainsKey("cert_sig") ? data["cert_sig"].ToString() : "",
                    LicenseId = data.ContainsKey("license_id") ? Convert.ToInt32(data["license_id"]) : 0,
                    LicenseType = data.ContainsKey("license_type") ? data["license_type"].ToString() : "ANNUAL",
                    Username = data.ContainsKey("username") ? data["username"].ToString() : "",
                    FullName = data.ContainsKey("full_name") ? data["full_name"].ToString() : "",
                    LicenseKeyMasked = data.ContainsKey("license_key_masked") ? data["license_key_masked"].ToString() : "****",
                    DeviceHash = deviceHash,
                    IssuedAt = data.ContainsKey("issued_at") ? DateTime.Parse(data["issued_at"].ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) : DateTime.UtcNow,
                    ExpiryDate = data.ContainsKey("expiry_date") ? DateTime.Parse(data["expiry_date"].ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) : DateTime.UtcNow.AddYears(1),
                    VerifiedAtUtc = data.ContainsKey("verified_at_utc") ? DateTime.Parse(data["verified_at_utc"].ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) : DateTime.UtcNow,
                    LastRunUtc = lastRun,
                    DaysLeft = data.ContainsKey("days_left") ? Convert.ToInt32(data["days_left"]) : 365
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes the session file if present and then logs SESSION_CLEARED. If the delete throws,
        /// the exception is swallowed and no log line is written.
        /// </summary>
        public static void ClearSession()
        {
            try
            {
                string path = GetSessionFilePath();
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                WriteAuthLog("SESSION_CLEARED", "", "");
            }
            catch { }
        }
    }
}
