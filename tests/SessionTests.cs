/*
 * Tests for saving, loading and clearing the single on-disk session file, the seven-day offline
 * grace window and licence key masking. Each test uses the same session file path, and Dispose
 * deletes it so the next test starts with no saved session. Loading returns null for a session
 * bound to another device. The grace checks compare VerifiedAtUtc and LastRunUtc with the current
 * UTC time.
 */
using System;
using System.IO;
using CarePulse;
using Xunit;

namespace CarePulse.Tests
{
    public class SessionTests : IDisposable
    {
        public void Dispose() => File.Delete(SessionManager.GetSessionFilePath());

        /// <summary>
        /// Every property gets a non-default value so the round-trip comparison covers all of them.
        /// The dates are UTC: issued 30 days ago, with 335 days left.
        /// </summary>
        static SessionData NewSession(string device) => new SessionData
        {
            CertificatePayloadJson = "{}", CertificateSignature = "c2ln", LicenseId = 7, LicenseType = "ANNUAL",
            Username = "dr.rao", FullName = "Dr Rao", LicenseKeyMasked = "ABCD-EFGH-****-****", DeviceHash = device,
            IssuedAt = DateTime.UtcNow.AddDays(-30), ExpiryDate = DateTime.UtcNow.AddDays(335),
            VerifiedAtUtc = DateTime.UtcNow, LastRunUtc = DateTime.UtcNow, DaysLeft = 335
        };

        // Loads it back east of UTC (Mono reads the TZ variable), where a local-time parse moves every date.
        [Fact]
        public void SavedSessionLoadsBackOnThisDeviceInAnyTimeZone()
        {
            // It is bound to this device so LoadValidSession accepts it.
            SessionData saved = NewSession(HardwareFingerprint.GetDeviceId());
            SessionManager.SaveSession(saved);
            string zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Kolkata");
            // Cached zone data is cleared so the local time zone is read again from the changed
            // variable.
            TimeZoneInfo.ClearCachedData();
            SessionData loaded;
            // The finally block restores the zone even if loading throws, so later tests do not
            // run east of UTC.
            try { loaded = SessionManager.LoadValidSession(); }
            finally { Environment.SetEnvironmentVariable("TZ", zone); TimeZoneInfo.ClearCachedData(); }

            Assert.NotNull(loaded);
            // DateTime equality compares ticks, so any date shifted by a local-time parse fails
            // here.
            foreach (var p in typeof(SessionData).GetProperties())
                Assert.Equal(p.GetValue(saved), p.GetValue(loaded));
            Assert.True(loaded.IsWithinOfflineGracePeriod());
        }

        [Fact]
        public void SessionOfAnotherDeviceIsRefused()
        {
            // Saving succeeds for a foreign device; the refusal happens only on load.
            SessionManager.SaveSession(NewSession("DEV-ANOTHER"));
            Assert.Null(SessionManager.LoadValidSession());
        }

        [Fact]
        public void ClearSessionRemovesTheFileAndLogsIt()
        {
            SessionManager.SaveSession(NewSession(HardwareFingerprint.GetDeviceId()));
            string log = Path.Combine(Path.GetDirectoryName(SessionManager.GetSessionFilePath()), "auth.log");
            // The log may already hold lines from earlier tests, so the test checks for exactly
            // one new line.
            int before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            SessionManager.ClearSession();

            Assert.False(File.Exists(SessionManager.GetSessionFilePath()));
            string[] lines = File.ReadAllLines(log);
            Assert.Equal(before + 1, lines.Length);
            Assert.Contains("EVENT=SESSION_CLEARED", lines[lines.Length - 1]);
        }

        [Fact]
        public void OfflineGraceLastsSevenDaysFromTheLastOnlineCheck()
        {
            // Three days after the check leaves 7 - 3 = 4 days.
            var session = new SessionData { VerifiedAtUtc = DateTime.UtcNow.AddDays(-3) };
            Assert.True(session.IsWithinOfflineGracePeriod());
            Assert.Equal(4, session.OfflineDaysRemaining());

            // Seven days and one hour is past the window, and the days remaining stop at 0.
            session.VerifiedAtUtc = DateTime.UtcNow.AddDays(-7).AddHours(-1);
            Assert.False(session.IsWithinOfflineGracePeriod());
            Assert.Equal(0, session.OfflineDaysRemaining());
        }

        [Fact]
        public void OfflineGraceIsRefusedWhenTheClockWasSetBack()
        {
            // A check time in the future means the clock now reads earlier than the last online
            // check.
            var session = new SessionData { VerifiedAtUtc = DateTime.UtcNow.AddHours(2) };
            Assert.False(session.IsWithinOfflineGracePeriod());
            Assert.Equal(0, session.OfflineDaysRemaining());

            // A last run in the future is refused even though the online check is only a day old.
            session = new SessionData { VerifiedAtUtc = DateTime.UtcNow.AddDays(-1), LastRunUtc = DateTime.UtcNow.AddHours(2) };
            Assert.False(session.IsWithinOfflineGracePeriod());
        }

        /// <summary>
        /// Masking uppercases the key, and null or the short "ab-cd" gives just "****". The
        /// four-group key keeps its first two groups and masks the other two.
        /// </summary>
        [Theory]
        [InlineData(null, "****")]
        [InlineData("ab-cd", "****")]
        [InlineData("abcd-efgh-ijkl-mnop", "ABCD-EFGH-****-****")]
        [InlineData("abcde-fghij", "ABCDE-****-****")]
        [InlineData("abcdefghijkl", "ABCD-****")]
        public void MaskLicenseKeyShowsOnlyTheFirstParts(string key, string masked)
        {
            Assert.Equal(masked, SessionManager.MaskLicenseKey(key));
        }
    }
}
