/*
 * Launches a desktop app whose screens are local HTML pages. Main loads settings from config.json,
 * deletes any saved session and opens the login page. LaunchWebUi, also reached through
 * LaunchMainApplication for the main page, starts or reuses a bundled Python helper, then opens
 * the page through it in an Edge/Chrome app window or the default browser. SessionData checks a
 * signed certificate against AppConfig's Ed25519 key, using the BigInteger-based Ed25519Verifier,
 * and against a device ID hashed from WMI hardware values. SessionManager keeps that session as
 * DPAPI-encrypted JSON and appends auth events to a log; AppConfig's static fields hold compiled
 * defaults until Load replaces them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
using System.Numerics;
using System.Management;
using System.Web.Script.Serialization;
using System.Windows;

namespace CarePulse
{
    public class Program
    {
        /// <summary>
        /// Order matters: config is loaded first so the helper URL, key and version reflect
        /// config.json; the session file is then deleted so no earlier session survives a restart;
        /// only then is login.html opened.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Enable TLS 1.2 support
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            AppConfig.Load();
            
            // Cleanup any stale session on startup
            SessionManager.ClearSession();

            // Start by launching login.html
            LaunchWebUi("login.html");
        }

        /// <summary>
        /// Same helper and browser steps as the login page, but for index.html; each call starts a
        /// new browser or shell process.
        /// </summary>
        public static void LaunchMainApplication()
        {
            LaunchWebUi("index.html");
        }

        // Creates a per-launch random token (delivered to the helper via env var and written to disk).
        private static string EnsureLaunchToken()
        {
            try
            {
                // Token is two hyphen-free GUIDs, 64 hex characters, written without a BOM so the
                // file holds only the token; if any step throws, a 32-character GUID is returned
                // instead and that value is not written to disk.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CarePulse", "runtime");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "launch.token");
                string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
                File.WriteAllText(path, token, new System.Text.UTF8Encoding(false));
                return token;
            }
            catch { return Guid.NewGuid().ToString("N"); }
        }

        /// <summary>
        /// Only an HTTP 200 from /health within 900 ms counts; GetResponse throws WebException on
        /// error statuses, timeouts and refused connections, and all of those yield false. A null
        /// Proxy keeps the loopback request off any system proxy.
        /// </summary>
        private static bool HelperHealthy()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(AppConfig.LocalHelperUrl + "/health");
                request.Timeout = 900; request.Proxy = null;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) { return response.StatusCode == HttpStatusCode.OK; }
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads the /health JSON body and returns its webDir value; an empty string covers no
        /// answer, unparsable JSON, a missing or null key, and a blank or '?' value, and
        /// StartLocalHelper treats every one of these as nothing to compare.
        /// </summary>
        private static string HelperWebDir()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(AppConfig.LocalHelperUrl + "/health");
                request.Timeout = 900; request.Proxy = null;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    Dictionary<string, object> data = js.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
                    object v;
                    if (data != null && data.TryGetValue("webDir", out v) && v != null)
                    {
                        string s = v.ToString();
                        if (!string.IsNullOrWhiteSpace(s) && s != "?") return s;
                    }
                    return "";
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Makes paths comparable: full path, trailing separators removed, lower-cased, so
        /// 'C:\App\' and 'c:\app' both become 'c:\app'; if GetFullPath throws, the raw string is
        /// trimmed and lower-cased instead.
        /// </summary>
        private static string NormDir(string p)
        {
            try { return Path.GetFullPath(p).TrimEnd('\\', '/').ToLowerInvariant(); }
            catch { return (p ?? "").TrimEnd('\\', '/').ToLowerInvariant(); }
        }

        /// <summary>
        /// POSTs '{}' to /shutdown and ignores any error, then polls health every 150 ms up to 20
        /// times, about 3 s plus request time, stopping as soon as the port no longer answers OK;
        /// it returns either way.
        /// </summary>
        private static void StopStaleHelper()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(AppConfig.LocalHelperUrl + "/shutdown");
                request.Method = "POST"; request.ContentType = "application/json"; request.Timeout = 1500; request.Proxy = null;
                byte[] b = Encoding.UTF8.GetBytes("{}");
                request.ContentLength = b.Length;
                using (var s = request.GetRequestStream()) { s.Write(b, 0, b.Length); }
                using (request.GetResponse()) { }
            }
            catch { }
            for (int i = 0; i < 20; i++) { Thread.Sleep(150); if (!HelperHealthy()) break; }
        }

        private static bool StartLocalHelper(string baseDir)
        {
            // peek at whatever is on the port; if it serves this install's web UI, reuse it
            string servedDir = HelperWebDir();
            // An empty result skips both the reuse and the stop steps and goes straight to
            // starting a helper.
            if (servedDir != "")
            {
                // The same directory after normalising means this install's helper is already
                // serving, so no process is started and no token is created.
                if (NormDir(servedDir) == NormDir(baseDir)) return true;
                // a helper from another path is serving -- stop it so this install's own web UI is served instead
                StopStaleHelper();
            }
            // Without the script there is nothing to start, and false sends LaunchWebUi into
            // limited mode.
            string script = Path.Combine(baseDir, "local_helper", "local_helper.py");
            if (!File.Exists(script)) return false;
            // One token is made per start attempt, and each interpreter tried below receives that
            // same value.
            string token = EnsureLaunchToken();   // picked up by local_helper via CAREPULSE_LAUNCH_TOKEN
            List<string> pyPaths = new List<string>();
            // pythonw.exe, which opens no console, is tried before python.exe; both paths come
            // from the bundled runtime folder, not PATH.
            pyPaths.Add(Path.Combine(baseDir, "runtime", "python", "pythonw.exe"));
            pyPaths.Add(Path.Combine(baseDir, "runtime", "python", "python.exe"));
            foreach (string py in pyPaths)
            {
                if (!File.Exists(py)) continue;
                ProcessStartInfo psi = new ProcessStartInfo(py, "\"" + script + "\"");
                psi.WorkingDirectory = baseDir;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.EnvironmentVariables["PYTHONUTF8"] = "1";
                psi.EnvironmentVariables["CAREPULSE_LAUNCH_TOKEN"] = token;
                // If the process cannot be started, the next interpreter in the list is tried.
                try { Process.Start(psi); }
                catch { continue; }
                // Polls up to 40 times at 250 ms, about 10 s per interpreter; if health never
                // turns OK the loop falls through to the next candidate.
                for (int i = 0; i < 40; i++)
                {
                    Thread.Sleep(250);
                    if (HelperHealthy()) return true;
                }
            }
            // A last check catches a helper that became healthy after the final poll.
            return HelperHealthy();
        }

        // Returns the Edge/Chrome executable path, or null if neither is installed.
        private static string FindBrowser()
        {
            // A missing environment variable becomes an empty string, so its candidates resolve to
            // relative paths under the working directory.
            string x86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? "";
            string x64 = Environment.GetEnvironmentVariable("ProgramFiles") ?? "";
            string local = Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? "";
            // List order is the preference: Edge in x86 then 64-bit Program Files, then Chrome in
            // 64-bit, x86 and per-user installs; the first file that exists wins.
            string[] candidates = new string[]
            {
                Path.Combine(x86, "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(x64, "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(x64, "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(x86, "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(local, "Google", "Chrome", "Application", "chrome.exe"),
            };
            foreach (string p in candidates)
            {
                if (!String.IsNullOrEmpty(p) && File.Exists(p)) return p;
            }
            return null;
        }

        /// <summary>
        /// Serves fileName through the helper in an app window when the helper is up; otherwise
        /// warns and opens the file directly with the shell. Any exception is shown in an error box
        /// instead of propagating to the caller.
        /// </summary>
        public static void LaunchWebUi(string fileName)
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string targetPath = Path.Combine(baseDir, fileName);

                // The file must exist on disk even in helper mode, where it is reached by URL; a
                // missing file ends the launch with an error box.
                if (!File.Exists(targetPath))
                {
                    MessageBox.Show("CarePulse OPD application file not found:\n" + targetPath, "CarePulse Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Fallback: if the local helper cannot start, open the file in the
                // default browser so the app still loads (helper-dependent features degrade).
                string url;
                if (StartLocalHelper(baseDir))
                {
                    // nudge the helper's update check
                    try
                    {
                        // Best-effort GET with a 2.5 s timeout; the response is discarded, and a
                        // failure or error status is swallowed without blocking the launch.
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(AppConfig.LocalHelperUrl + "/update/check");
                        request.Timeout = 2500; request.Proxy = null;
                        using (request.GetResponse()) { }
                    }
                    catch { }
                    // login.html becomes the helper URL plus '/login.html'; fileName is appended
                    // without URL encoding.
                    url = AppConfig.LocalHelperUrl + "/" + fileName;
                }
                else
                {
                    MessageBox.Show("The local storage service could not start, so CarePulse will open in limited mode.\nPlease re-run the CarePulse setup or contact support.",
                                    "CarePulse", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Limited mode hands the file path to the shell, so the page loads through its
                    // file association with no helper behind it.
                    Process.Start(new ProcessStartInfo(targetPath) { UseShellExecute = true });
                    return;
                }

                // Open in a chromeless app window -- Edge/Chrome '--app' mode: no address bar,
                // tabs or browser menu, backed by the helper.
                // Falls back to the default browser if Edge/Chrome is unavailable.
                // --user-data-dir gives the app window its own browser profile and favicon cache.
                string browser = FindBrowser();
                if (browser != null)
                {
                    // A separate profile under roaming AppData keeps the app window apart from the
                    // user's own browser profile; CreateDirectory does nothing if the folder
                    // exists.
                    string appProfile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CarePulse", "browser");
                    Directory.CreateDirectory(appProfile);
                    // Deletes the profile's Favicons database and its journal, then writes a stamp
                    // file; while the stamp exists, later launches skip the reset. If a delete
                    // throws, the stamp is not written and the reset is tried again next launch.
                    try
                    {
                        // Reset the Chromium favicon store once (stamp gate).
                        string faviconDb = Path.Combine(appProfile, "Default", "Favicons");
                        string faviconDbJ = Path.Combine(appProfile, "Default", "Favicons-journal");
                        string iconStamp = Path.Combine(appProfile, "Default", "carepulse_favicon_v2.stamp");
                        if (!File.Exists(iconStamp))
                        {
                            if (File.Exists(faviconDb)) File.Delete(faviconDb);
                            if (File.Exists(faviconDbJ)) File.Delete(faviconDbJ);
                            Directory.CreateDirectory(Path.Combine(appProfile, "Default"));
                            File.WriteAllText(iconStamp, AppConfig.AppVersion); // marker only
                        }
                    }
                    catch { }
                    // Arguments are joined by concatenation and only the profile path is quoted,
                    // so the URL must not contain spaces.
                    string browserArgs = "--app=" + url + " --user-data-dir=\"" + appProfile + "\" --no-first-run --no-default-browser-check --disable-features=Translate";
                    Process.Start(new ProcessStartInfo(browser, browserArgs) { UseShellExecute = false });
                }
                else
                {
                    // Without Edge or Chrome, the http URL goes to the shell, which opens it in
                    // the default browser.
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to open CarePulse OPD:\n" + ex.Message, "CarePulse Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    // Central license backend settings; may be overridden by config.json next to the executable.
    public static class AppConfig
    {
        public static string CentralLicenseApiUrl = "https://licensing.example/api/v1";
        /// <summary>
        /// Base for every helper request and for the page URL; Load does not change it.
        /// </summary>
        public static string LocalHelperUrl = "http://127.0.0.1:8765";
        /// <summary>
        /// Written into the favicon stamp file and replaced by config.json's app_version when that
        /// key is present.
        /// </summary>
        public static string AppVersion = "2.2.104";
        public static string AppName = "CarePulse OPD Pro";
        /// <summary>
        /// Base64 of the 32-byte Ed25519 public key that VerifyCertificateLocally passes to
        /// Ed25519Verifier.Verify.
        /// </summary>
        public static string Ed25519PublicKeyBase64 = "HWHqSOUiJWJMkgelZF7tfU5Ise0IOsHuKe22g82IgRg=";
       
        /// <summary>
        /// Overrides only the keys present; any exception, such as bad JSON or a null value, ends
        /// loading, so fields set before it keep their new values and the rest keep their defaults.
        /// A missing file leaves every default.
        /// </summary>
        public static void Load()
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
                if (!File.Exists(path)) return;

                byte[] raw = File.ReadAllBytes(path);
                string json;
                // BOM checks: FF FE is UTF-16 LE, FE FF UTF-16 BE and EF BB BF UTF-8, each with
                // the BOM skipped. Without a BOM, zeros at bytes 1 and 3 mean UTF-16 LE ASCII text
                // ('{"' encodes as 7B 00 22 00); anything else is read as UTF-8.
                if (raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE)
                    json = Encoding.Unicode.GetString(raw, 2, raw.Length - 2);
                else if (raw.Length >= 2 && raw[0] == 0xFE && raw[1] == 0xFF)
                    json = Encoding.BigEndianUnicode.GetString(raw, 2, raw.Length - 2);
                else if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF)
                    json = Encoding.UTF8.GetString(raw, 3, raw.Length - 3);
                else if (raw.Length >= 4 && raw[1] == 0 && raw[3] == 0)
                    json = Encoding.Unicode.GetString(raw);
                else
                    json = Encoding.UTF8.GetString(raw);

                JavaScriptSerializer js = new JavaScriptSerializer();
                Dictionary<string, object> cfg = js.Deserialize<Dictionary<string, object>>(json);

                // Keys are case-sensitive; central_license_api_url wins over api_url, and trailing
                // slashes are trimmed, so '.../api/v1/' is stored as '.../api/v1'.
                if (cfg.ContainsKey("central_license_api_url"))
                    CentralLicenseApiUrl = cfg["central_license_api_url"].ToString().TrimEnd('/');
                else if (cfg.ContainsKey("api_url"))
                    CentralLicenseApiUrl = cfg["api_url"].ToString().TrimEnd('/');

                if (cfg.ContainsKey("ed25519_public_key"))
                    Ed25519PublicKeyBase64 = cfg["ed25519_public_key"].ToString();

                if (cfg.ContainsKey("app_version"))
                    AppVersion = cfg["app_version"].ToString();
            }
            catch { }
        }
    }

    /// <summary>
    /// Verifies Ed25519 signatures with BigInteger arithmetic on affine Edwards coordinates; every
    /// point addition computes two modular inverses by exponentiation, so a verification costs
    /// hundreds of ModPow calls.
    /// </summary>
    public static class Ed25519Verifier
    {
        private static readonly BigInteger Q;
        private static readonly BigInteger L;
        private static readonly BigInteger D;
        private static readonly BigInteger I;
        private static readonly BigInteger Bx;
        private static readonly BigInteger By;

        static Ed25519Verifier()
        {
            Q = BigInteger.Pow(2, 255) - 19;
            L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
            D = Mod(-121665 * ModInverse(121666, Q), Q);
            I = BigInteger.ModPow(2, (Q - 1) / 4, Q);

            By = Mod(4 * ModInverse(5, Q), Q);
            Bx = XRecover(By);
        }

        /// <summary>
        /// C#'s % keeps the dividend's sign, so -3 % 7 is -3; adding m turns it into 4, keeping
        /// every result in [0, m).
        /// </summary>
        private static BigInteger Mod(BigInteger a, BigInteger m)
        {
            BigInteger r = a % m;
            return r < 0 ? r + m : r;
        }

        /// <summary>
        /// Fermat's little theorem: a^(m-2) is the inverse of a when m is prime and a is not a
        /// multiple of m; for a ≡ 0 it returns 0 instead of failing.
        /// </summary>
        private static BigInteger ModInverse(BigInteger a, BigInteger m)
        {
            return BigInteger.ModPow(Mod(a, m), m - 2, m);
        }

        private static BigInteger XRecover(BigInteger y)
        {
            BigInteger xx = Mod(((y * y) - 1) * ModInverse(D * y * y + 1, Q), Q);
            BigInteger x = BigInteger.ModPow(xx, (Q + 3) / 8, Q);
            if (Mod(x * x - xx, Q) != 0)
            {
                x = Mod(x * I, Q);
            }
            if (x % 2 != 0)
            {
                x = Q - x;
            }
            return x;
        }

        /// <summary>
        /// Affine (x, y) pair; the neutral element is (0, 1).
        /// </summary>
        public struct Point
        {
            public BigInteger X;
            public BigInteger Y;

            public Point(BigInteger x, BigInteger y)
            {
                X = x;
                Y = y;
            }
        }

        /// <summary>
        /// Twisted Edwards addition with a = -1: x3 = (x1*y2 + y1*x2)/(1 + t) and y3 = (y1*y2 +
        /// x1*x2)/(1 - t), where the local x3 holds t = D*x1*x2*y1*y2, not the result. The same
        /// formula doubles a point, which PointMul relies on.
        /// </summary>
        public static Point PointAdd(Point p1, Point p2)
        {
            BigInteger x1 = p1.X, y1 = p1.Y;
            BigInteger x2 = p2.X, y2 = p2.Y;
            BigInteger x3 = Mod(D * x1 * x2 * y1 * y2, Q);
            BigInteger x3_final = Mod((x1 * y2 + y1 * x2) * ModInverse(1 + x3, Q), Q);
            BigInteger y3 = Mod((y1 * y2 + x1 * x2) * ModInverse(1 - x3, Q), Q);
            return new Point(x3_final, y3);
        }

        /// <summary>
        /// Double-and-add from the lowest bit: v doubles each round and is added to rs where k has
        /// a 1 bit, so k = 5 (binary 101) adds p and 4p. A k of zero or less returns the neutral
        /// point (0, 1).
        /// </summary>
        public static Point PointMul(Point p, BigInteger k)
        {
            Point rs = new Point(0, 1);
            Point v = p;
            while (k > 0)
            {
                if ((k & 1) == 1)
                {
                    rs = PointAdd(rs, v);
                }
                v = PointAdd(v, v);
                k >>= 1;
            }
            return rs;
        }

        /// <summary>
        /// Checks S*B = R + H(R || A || M)*A with SHA-512; null inputs, wrong lengths, S out of
        /// range and any exception all return false.
        /// </summary>
        public static bool Verify(byte[] publicKeyBytes, byte[] messageBytes, byte[] signatureBytes)
        {
            if (publicKeyBytes == null || signatureBytes == null || messageBytes == null) return false;
            if (publicKeyBytes.Length != 32) return false;
            if (signatureBytes.Length != 64) return false;

            try
            {
                byte[] pBytes = (byte[])publicKeyBytes.Clone();
                // A point encodes as 32 little-endian bytes of y with x's parity in the top bit;
                // the bit is read, then cleared to leave y.
                int signA = (pBytes[31] >> 7) & 1;
                pBytes[31] &= 0x7f;

                // The extra zero byte makes the BigInteger constructor, which reads little-endian
                // two's complement, treat the value as unsigned.
                byte[] padP = new byte[33];
                Array.Copy(pBytes, padP, 32);
                BigInteger Ay = new BigInteger(padP);
                BigInteger Ax = XRecover(Ay);
                // XRecover returns the even x; when the sign bit says odd, Q - x is the other
                // root.
                if ((Ax % 2 != 0 ? 1 : 0) != signA)
                {
                    Ax = Q - Ax;
                }
                Point A = new Point(Ax, Ay);

                byte[] sigRBytes = new byte[32];
                Array.Copy(signatureBytes, 0, sigRBytes, 0, 32);
                // R is decoded the same way as the public key, from the first half of the
                // signature.
                int signR = (sigRBytes[31] >> 7) & 1;
                sigRBytes[31] &= 0x7f;

                byte[] padR = new byte[33];
                Array.Copy(sigRBytes, padR, 32);
                BigInteger Ry = new BigInteger(padR);
                BigInteger Rx = XRecover(Ry);
                if ((Rx % 2 != 0 ? 1 : 0) != signR)
                {
                    Rx = Q - Rx;
                }
                Point R = new Point(Rx, Ry);

                byte[] sBytes = new byte[32];
                Array.Copy(signatureBytes, 32, sBytes, 0, 32);
                byte[] padS = new byte[33];
                Array.Copy(sBytes, padS, 32);
                BigInteger S = new BigInteger(padS);
                // S, the second half of the signature, must be below L; the zero-byte padding
                // already makes it non-negative.
                if (S >= L || S < 0) return false;

                // Hash input is R's 32 bytes as received, sign bit included, then the public key
                // bytes as given, then the message.
                byte[] hMsgBytes = new byte[64 + messageBytes.Length];
                Array.Copy(signatureBytes, 0, hMsgBytes, 0, 32);
                Array.Copy(publicKeyBytes, 0, hMsgBytes, 32, 32);
                Array.Copy(messageBytes, 0, hMsgBytes, 64, messageBytes.Length);

                byte[] h;
                using (SHA512 sha512 = SHA512.Create())
                {
                    h = sha512.ComputeHash(hMsgBytes);
                }
                
                // The 64-byte digest is read as an unsigned little-endian integer and reduced mod
                // L.
                byte[] padH = new byte[65];
                Array.Copy(h, padH, 64);
                BigInteger hInt = Mod(new BigInteger(padH), L);

                Point G = new Point(Bx, By);
                Point LHS = PointMul(G, S);
                Point hA = PointMul(A, hInt);
                Point RHS = PointAdd(R, hA);

                // Both sides come out of the point arithmetic with coordinates in [0, Q), so
                // comparing coordinates compares the points.
                return LHS.X == RHS.X && LHS.Y == RHS.Y;
            }
            catch
            {
                return false;
            }
        }
    }

    public static class HardwareFingerprint
    {
        /// <summary>
        /// Process-wide cache: the first result, the random fallback included, is returned for the
        /// rest of the process.
        /// </summary>
        private static string _cachedId;

        // Compute fingerprint strictly from hardware signatures: CPU + Board + Disk + Machine Name.
        public static string GetDeviceId()
        {
            if (!String.IsNullOrEmpty(_cachedId)) return _cachedId;

            try
            {
                // Profile is 'cpu|board|disk|machine', with 'UNKNOWN' standing in for any WMI
                // value that cannot be read, so a partial read still produces a repeatable ID.
                StringBuilder profile = new StringBuilder();
                profile.Append(GetWmiProperty("Win32_Processor", "ProcessorId"));
                profile.Append("|");
                profile.Append(GetWmiProperty("Win32_BaseBoard", "SerialNumber"));
                profile.Append("|");
                profile.Append(GetWmiProperty("Win32_DiskDrive", "SerialNumber"));
                profile.Append("|");
                profile.Append(Environment.MachineName);

                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(profile.ToString()));
                    StringBuilder sb = new StringBuilder(hashBytes.Length * 2);
                    foreach (byte b in hashBytes)
                    {
                        sb.AppendFormat("{0:x2}", b);
                    }
                    // SHA-256 in lowercase hex is 64 characters; the first 24 are upper-cased
                    // behind 'DEV-', giving a 28-character ID.
                    _cachedId = "DEV-" + sb.ToString().Substring(0, 24).ToUpper();
                    return _cachedId;
                }
            }
            catch
            {
                // This ID is random per process, so it will not match a DeviceHash saved during
                // another run.
                _cachedId = "DEV-" + Guid.NewGuid().ToString("N").Substring(0, 24).ToUpper();
                return _cachedId;
            }
        }

        /// <summary>
        /// Returns the first non-null value, trimmed, among the instances in the order WMI lists
        /// them, so with several disks the first listed one is used; an error or no value gives
        /// 'UNKNOWN'.
        /// </summary>
        private static string GetWmiProperty(string wmiClass, string prop)
        {
            try
            {
                using (ManagementClass mc = new ManagementClass(wmiClass))
                {
                    using (ManagementObjectCollection mos = mc.GetInstances())
                    {
                        foreach (ManagementObject mo in mos)
                        {
                            object val = mo[prop];
                            if (val != null) return val.ToString().Trim();
                        }
                    }
                }
            }
            catch { }
            return "UNKNOWN";
        }
    }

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
        /// Sessions typed OFFLINE_LIFETIME or carrying the OFFLINE_AUTHORIZED signature skip the
        /// signature check and test only device and expiry; all others need payload and signature,
        /// then pass the Ed25519 check, device and expiry in that order. error stays null on
        /// success and otherwise names the first failed check.
        /// </summary>
        public bool VerifyCertificateLocally(out string error)
        {
            error = null;
            if (LicenseType == "OFFLINE_LIFETIME" || CertificateSignature == "OFFLINE_AUTHORIZED")
            {
                // The device match here ignores case, while LoadValidSession compares exactly.
                if (!String.Equals(DeviceHash, HardwareFingerprint.GetDeviceId(), StringComparison.OrdinalIgnoreCase))
                {
                    error = "Device verification failed: Session is bound to another PC.";
                    return false;
                }
                // ExpiryDate is compared with UTC now as a raw DateTime value, whatever its Kind.
                if (DateTime.UtcNow > ExpiryDate)
                {
                    error = "License validity period has ended.";
                    return false;
                }
                return true;
            }

            if (String.IsNullOrEmpty(CertificatePayloadJson) || String.IsNullOrEmpty(CertificateSignature))
            {
                error = "Application certificate invalid: Missing certificate payload or signature.";
                return false;
            }

            try
            {
                byte[] pubKeyBytes = Convert.FromBase64String(AppConfig.Ed25519PublicKeyBase64);
                byte[] msgBytes = Encoding.UTF8.GetBytes(CertificatePayloadJson);
                byte[] sigBytes = Convert.FromBase64String(CertificateSignature);

                // The signature covers the stored JSON text exactly as saved, so any change to
                // that string, even whitespace, makes verification fail.
                bool valid = Ed25519Verifier.Verify(pubKeyBytes, msgBytes, sigBytes);
                if (!valid)
                {
                    error = "Application certificate invalid: Cryptographic signature mismatch.";
                    return false;
                }

                if (!String.Equals(DeviceHash, HardwareFingerprint.GetDeviceId(), StringComparison.OrdinalIgnoreCase))
                {
                    error = "Device verification failed: Certificate is bound to a different machine.";
                    return false;
                }

                if (DateTime.UtcNow > ExpiryDate)
                {
                    error = "Application certificate expired: License validity period has ended.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Invalid Base64 in the key or the signature lands here as a FormatException
                // message.
                error = "Application certificate invalid: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Allows 7 days after VerifiedAtUtc, so 3.5 days passes and 7.2 fails. A clock earlier
        /// than the last verification or the last recorded run returns false, and a LastRunUtc of
        /// MinValue means no run was recorded, which skips that second check.
        /// </summary>
        public bool IsWithinOfflineGracePeriod()
        {
            DateTime now = DateTime.UtcNow;
            // Anti clock rollback guards
            if (now < VerifiedAtUtc || (LastRunUtc != DateTime.MinValue && now < LastRunUtc))
            {
                return false; // Rollback guard triggered!
            }
            double daysSinceVerify = (now - VerifiedAtUtc).TotalDays;
            return daysSinceVerify >= 0 && daysSinceVerify <= 7;
        }

        /// <summary>
        /// Elapsed days truncate, so 2.9 days counts as 2 and leaves 5; past 7 days the result
        /// stays at 0. Unlike the grace check, it ignores LastRunUtc.
        /// </summary>
        public int OfflineDaysRemaining()
        {
            DateTime now = DateTime.UtcNow;
            if (now < VerifiedAtUtc) return 0;
            return Math.Max(0, 7 - (int)(now - VerifiedAtUtc).TotalDays);
        }
    }

    public static class SessionManager
    {
        /// <summary>
        /// Creates the folder on demand, so callers can write to the returned path at once.
        /// </summary>
        public static string GetSessionFilePath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CarePulse");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "session.dat");
        }

        /// <summary>
        /// Keys of 8 characters or fewer become '****'. With hyphens, four or more groups keep two,
        /// so 'ab12-cd34-ef56-gh78' gives 'AB12-CD34-****-****', and fewer keep one, so
        /// 'ABCD-EFGHIJ' gives 'ABCD-****-****'; without hyphens 'ABCDEFGHIJ' gives 'ABCD-****'.
        /// </summary>
        public static string MaskLicenseKey(string key)
        {
            if (String.IsNullOrEmpty(key)) return "****";
            string trimmed = key.Trim().ToUpper();
            if (trimmed.Length <= 8) return "****";
            if (trimmed.Contains("-"))
            {
                string[] parts = trimmed.Split('-');
                if (parts.Length >= 4) return parts[0] + "-" + parts[1] + "-****-****";
                return parts[0] + "-****-****";
            }
            return trimmed.Substring(0, 4) + "-****";
        }

        /// <summary>
        /// Appends one CRLF-terminated UTF-8 line with a UTC timestamp and the device ID, so the
        /// first call may trigger the WMI queries; values go in as given, and I/O errors are
        /// ignored.
        /// </summary>
        public static void WriteAuthLog(string evt, string user = "", string detail = "")
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CarePulse");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                string logPath = Path.Combine(dir, "auth.log");
                string logLine = String.Format("[{0}] EVENT={1} USER={2} DEVICE={3} DETAIL={4}\r\n",
                    DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"), evt, user, HardwareFingerprint.GetDeviceId(), detail);
                File.AppendAllText(logPath, logLine, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Dates are stored as round-trip 'o' strings; DPAPI with CurrentUser scope means only the
        /// same Windows user can decrypt the file. The file is overwritten, and any failure, a null
        /// session included, is dropped silently.
        /// </summary>
        public static void SaveSession(SessionData session)
        {
            try
            {
                Dictionary<string, object> dict = new Dictionary<string, object>();
                dict["cert_json"] = session.CertificatePayloadJson;
                dict["cert_sig"] = session.CertificateSignature;
                dict["license_id"] = session.LicenseId;
                dict["license_type"] = session.LicenseType;
                dict["username"] = session.Username;
                dict["full_name"] = session.FullName;
                dict["license_key_masked"] = session.LicenseKeyMasked;
                dict["device_hash"] = session.DeviceHash;
                dict["issued_at"] = session.IssuedAt.ToString("o");
                dict["expiry_date"] = session.ExpiryDate.ToString("o");
                dict["verified_at_utc"] = session.VerifiedAtUtc.ToString("o");
                dict["last_run_utc"] = session.LastRunUtc.ToString("o");
                dict["days_left"] = session.DaysLeft;

                JavaScriptSerializer js = new JavaScriptSerializer();
                string rawJson = js.Serialize(dict);
                byte[] data = Encoding.UTF8.GetBytes(rawJson);
                
                byte[] encrypted = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(GetSessionFilePath(), encrypted);
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the file is missing, cannot be decrypted by this user or parsed, or
        /// was saved for another device ID. Missing keys get defaults such as type ANNUAL, expiry
        /// one year from now and 365 days left.
        /// </summary>
        public static SessionData LoadValidSession()
        {
            try
            {
                string file = GetSessionFilePath();
                if (!File.Exists(file)) return null;

                byte[] encrypted = File.ReadAllBytes(file);
                byte[] decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                string rawJson = Encoding.UTF8.GetString(decrypted);

                JavaScriptSerializer js = new JavaScriptSerializer();
                Dictionary<string, object> dict = js.Deserialize<Dictionary<string, object>>(rawJson);

                string storedDevice = dict.ContainsKey("device_hash") ? dict["device_hash"].ToString() : "";
                // Exact, case-sensitive comparison against the current device ID; a stored null
                // device_hash throws on ToString and the catch returns null.
                if (storedDevice != HardwareFingerprint.GetDeviceId())
                    return null;

                DateTime lastRun = DateTime.MinValue;
                if (dict.ContainsKey("last_run_utc") && dict["last_run_utc"] != null)
                {
                    // On a parse failure TryParse sets lastRun to MinValue, which
                    // IsWithinOfflineGracePeriod treats as no recorded run.
                    DateTime.TryParse(dict["last_run_utc"].ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out lastRun);
                }

                return new SessionData
                {
                    CertificatePayloadJson = dict.ContainsKey("cert_json") ? dict["cert_json"].ToString() : "",
                    CertificateSignature = dict.ContainsKey("cert_sig") ? dict["cert_sig"].ToString() : "",
                    LicenseId = dict.ContainsKey("license_id") ? Convert.ToInt32(dict["license_id"]) : 0,
                    LicenseType = dict.ContainsKey("license_type") ? dict["license_type"].ToString() : "ANNUAL",
                    Username = dict.ContainsKey("username") ? dict["username"].ToString() : "",
                    FullName = dict.ContainsKey("full_name") ? dict["full_name"].ToString() : "",
                    LicenseKeyMasked = dict.ContainsKey("license_key_masked") ? dict["license_key_masked"].ToString() : "****",
                    DeviceHash = storedDevice,
                    IssuedAt = dict.ContainsKey("issued_at") ? DateTime.Parse(dict["issued_at"].ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) : DateTime.UtcNow,
                    ExpiryDate = dict.ContainsKey("expiry_date") ? DateTime.Parse(dict["expiry_date"].ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) : DateTime.UtcNow.AddYears(1),
                    VerifiedAtUtc = dict.ContainsKey("verified_at_utc") ? DateTime.Parse(dict["verified_at_utc"].ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) : DateTime.UtcNow,
                    LastRunUtc = lastRun,
                    DaysLeft = dict.ContainsKey("days_left") ? Convert.ToInt32(dict["days_left"]) : 365
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Deletes the session file and then logs SESSION_CLEARED; if the delete throws, the log
        /// line is skipped.
        /// </summary>
        public static void ClearSession()
        {
            try
            {
                string file = GetSessionFilePath();
                if (File.Exists(file)) File.Delete(file);
                WriteAuthLog("SESSION_CLEARED");
            }
            catch { }
        }
    }
}
