/*
 * Holds process-wide settings as mutable static fields with built-in defaults, and Load overwrites
 * some of them from a config.json file next to the executable. Load must run before anything reads
 * the licence URL or the verification key, because later code reads these fields directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace CarePulse
{
    public static class AppConfig
    {
        // Public server configuration defaults
        public static string CentralLicenseApiUrl = "https://licensing.clinic-vendor.example/api/v1";
        public static string LocalHelperUrl = "http://127.0.0.1:8000";
        public static string AppVersion = "2.0.0";
        public static string AppName = "CarePulse OPD Pro";

        // Ed25519 public key used to verify licence certificates; may be overridden by config.json
        public static string Ed25519PublicKeyBase64 = "HWHqSOUiJWJMkgelZF7tfU5Ise0IOsHuKe22g82IgRg=";

        /// <summary>
        /// Only the licence URL, the public key and the version can be overridden. The local helper
        /// URL and the app name always keep their defaults, and a missing file leaves every field
        /// unchanged.
        /// </summary>
        public static void Load()
        {
            // A value assigned before a failure stays overridden, because the catch does not
            // restore earlier fields.
            try
            {
                string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
                if (File.Exists(configPath))
                {
                    string json = File.ReadAllText(configPath);
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    var config = serializer.Deserialize<Dictionary<string, object>>(json);

                    if (config.ContainsKey("central_license_api_url"))
                    {
                        CentralLicenseApiUrl = config["central_license_api_url"].ToString().TrimEnd('/');
                    }
                    else if (config.ContainsKey("api_url"))
                    {
                        CentralLicenseApiUrl = config["api_url"].ToString().TrimEnd('/');
                    }

                    if (config.ContainsKey("ed25519_public_key"))
                    {
                        Ed25519PublicKeyBase64 = config["ed25519_public_key"].ToString();
                    }
                    if (config.ContainsKey("app_version"))
                    {
                        AppVersion = config["app_version"].ToString();
                    }
                }
            }
            catch
            {
                // Fall back to safe static defaults if parsing fails
            }
        }
    }
}
