/*
 * Loads the config, then tries to resume a saved session. The session must pass the local
 * certificate checks and then either online verification or the offline grace rules. If it does,
 * Main opens the HTML application and returns. Every other path clears the session where needed
 * and falls through to the WPF login window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace CarePulse
{
    public class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; // Force TLS 1.2

            // Load must come first because certificate verification reads the public key from
            // AppConfig.
            AppConfig.Load();
            
            // Check for existing cryptographically verified session
            var session = SessionManager.LoadValidSession();
            // null covers a missing session file, a decryption or parse failure, and a device
            // mismatch, and all of these lead to the login window.
            if (session != null)
            {
                // Perform Ed25519 certificate verification first
                string certError;
                if (!session.VerifyCertificateLocally(out certError))
                {
                    SessionManager.WriteAuthLog("CERTIFICATE_VERIFICATION_FAILED", session.Username, certError);
                    MessageBox.Show("Application certificate invalid.\n\n" + certError + "\n\nPlease login again to renew your certificate.", "CarePulse OPD Pro — Certificate Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    SessionManager.ClearSession();
                }
                else
                {
                    // Certificate is cryptographically valid. Attempt online real-time subscription verification.
                    string subscriptionMsg = null;
                    // When this returns true, any non-empty subscriptionMsg is shown before the
                    // launch. A false result moves on to the offline grace rules.
                    bool isOnline = ApiClient.VerifySessionOnline(session, out subscriptionMsg);
                    
                    if (isOnline)
                    {
                        if (!string.IsNullOrEmpty(subscriptionMsg))
                        {
                            MessageBox.Show(subscriptionMsg, "CarePulse OPD Pro — Subscription Notice", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        LaunchMainApplication();
                        return;
                    }
                    else
                    {
                        // Internet/Server unavailable. Check offline grace period.
                        if (session.IsWithinOfflineGracePeriod())
                        {
                            // Inside the 7-day grace window the licence must still be current.
                            // DaysLeft is the count stored in the session file and is not
                            // recalculated here, so either it or ExpiryDate can end the session.
                            if (session.DaysLeft <= 0 || DateTime.UtcNow > session.ExpiryDate)
                            {
                                SessionManager.WriteAuthLog("LICENSE_EXPIRED_OFFLINE", session.Username, "");
                                MessageBox.Show("License expired.\n\nPlease connect to the internet to renew your CarePulse licence.", "CarePulse OPD Pro — Subscription Expired", MessageBoxButton.OK, MessageBoxImage.Error);
                                SessionManager.ClearSession();
                            }
                            else
                            {
                                int gracesLeft = session.OfflineDaysRemaining();
                                SessionManager.WriteAuthLog("OFFLINE_MODE", session.Username, "GraceDaysRemaining=" + gracesLeft);
                                // Saving the current time as LastRunUtc lets the next start detect
                                // a clock that was set back before this run.
                                session.LastRunUtc = DateTime.UtcNow;
                                SessionManager.SaveSession(session);
                                
                                string offlineMsg = "CarePulse OPD Pro is working in Offline Mode.\n\nOffline grace remaining: " + gracesLeft + " day(s).\nPlease connect to the internet before offline grace expires.";
                                // With DaysLeft at 12 the message gains "Your licence expires in
                                // 12 day(s)."; at 31 or more, no notice is added.
                                if (session.DaysLeft <= 30)
                                {
                                    offlineMsg += "\n\nNotice: Your licence expires in " + session.DaysLeft + " day(s).";
                                }
                                MessageBox.Show(offlineMsg, "CarePulse OPD Pro — Offline Grace", MessageBoxButton.OK, MessageBoxImage.Information);
                                LaunchMainApplication();
                                return;
                            }
                        }
                        else
                        {
                            // Grace fails when more than 7 days have passed since VerifiedAtUtc,
                            // and also when the clock reads earlier than VerifiedAtUtc or the
                            // recorded last run.
                            SessionManager.WriteAuthLog("OFFLINE_GRACE_EXPIRED", session.Username, "");
                            MessageBox.Show("Offline grace expired.\n\nPlease connect to the internet to verify your CarePulse licence.", "CarePulse OPD Pro — Grace Expired", MessageBoxButton.OK, MessageBoxImage.Warning);
                            SessionManager.ClearSession();
                        }
                    }
                }
            }

            // Reached when there was no usable session or the session was just cleared.
            Application app = new Application();
            LoginWindow loginWindow = new LoginWindow();
            app.Run(loginWindow);
        }

        /// <summary>
        /// Opens index.html with the shell's default handler. It tries the app directory first,
        /// then its parent, then a sibling "opd-clinic-app - Copy" folder. If none exists, the
        /// error shows the first candidate, because indexPath keeps its initial value. Failures are
        /// shown in a message box instead of being thrown.
        /// </summary>
        public static void LaunchMainApplication()
        {
            try
            {
                string appDir = AppDomain.CurrentDomain.BaseDirectory;
                // Central offline HTML path
                string indexPath = Path.Combine(appDir, "index.html");

                // Fallback checks for custom distribution directories
                if (!File.Exists(indexPath))
                {
                    string fallbackPath1 = Path.Combine(appDir, "..", "index.html");
                    string fallbackPath2 = Path.Combine(appDir, "..", "opd-clinic-app - Copy", "index.html");
                    if (File.Exists(fallbackPath1))
                    {
                        indexPath = Path.GetFullPath(fallbackPath1);
                    }
                    else if (File.Exists(fallbackPath2))
                    {
                        indexPath = Path.GetFullPath(fallbackPath2);
                    }
                }

                if (File.Exists(indexPath))
                {
                    Process.Start(new ProcessStartInfo(indexPath) { UseShellExecute = true });
                }
                else
                {
                    MessageBox.Show("CarePulse OPD application file not found:\n" + indexPath, "CarePulse Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to open CarePulse OPD:\n" + ex.Message, "CarePulse Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
