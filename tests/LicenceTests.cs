/*
 * Tests for the configuration loader, the Ed25519 signature check and local certificate
 * validation. The assembly attribute below turns off parallel test runs because ConfigTests writes
 * config.json beside the executable and changes static AppConfig values, which would otherwise
 * race with other test classes. xUnit creates a new ConfigTests instance for each test, so its
 * field initializers capture the AppConfig values just before that test. Dispose then removes the
 * file and writes those values back.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using CarePulse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CarePulse.Tests
{
    public class ConfigTests : IDisposable
    {
        /// <summary>
        /// Load is expected to read config.json from the application base directory, so the tests
        /// write it there.
        /// </summary>
        static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
        /// <summary>
        /// These run once per test instance, so they hold the values to restore after that test.
        /// </summary>
        readonly string url = AppConfig.CentralLicenseApiUrl, key = AppConfig.Ed25519PublicKeyBase64, version = AppConfig.AppVersion;

        public void Dispose()
        {
            // Deleting first means a later Load in another test cannot pick up this file.
            // File.Delete does not throw when the file is already gone.
            File.Delete(ConfigPath);
            AppConfig.CentralLicenseApiUrl = url;
            AppConfig.Ed25519PublicKeyBase64 = key;
            AppConfig.AppVersion = version;
        }

        [Fact]
        public void LoadReadsConfigJsonBesideTheExe()
        {
            File.WriteAllText(ConfigPath, "{\"api_url\":\"http://a\",\"central_license_api_url\":\"http://b/api/\",\"ed25519_public_key\":\"K\",\"app_version\":\"9.9\"}", new System.Text.UTF8Encoding(true));
            AppConfig.Load();
            Assert.Equal("http://b/api", AppConfig.CentralLicenseApiUrl);
            Assert.Equal("K", AppConfig.Ed25519PublicKeyBase64);
            Assert.Equal("9.9", AppConfig.AppVersion);
        }

        [Fact]
        public void LoadReadsUtf16AndKeepsValuesOnBadJson()
        {
            foreach (var utf16 in new[] { new System.Text.UnicodeEncoding(false, true), new System.Text.UnicodeEncoding(false, false) })
            {
                File.WriteAllText(ConfigPath, "{\"api_url\":\"http://a/" + utf16.GetPreamble().Length + "\"}", utf16);
                AppConfig.Load();
                // With only api_url present, the central URL falls back to it.
                Assert.Equal("http://a/" + utf16.GetPreamble().Length, AppConfig.CentralLicenseApiUrl);
            }

            File.WriteAllText(ConfigPath, "{\"api_url\":");
            AppConfig.Load();
            Assert.Equal("http://a/0", AppConfig.CentralLicenseApiUrl);
            Assert.Equal(key, AppConfig.Ed25519PublicKeyBase64);
        }
    }

    public class Ed25519VerifierTests
    {
        /// <summary>
        /// Two hex characters per byte, e.g. "ec17" becomes {0xEC, 0x17}.
        /// </summary>
        static byte[] Hex(string s) => Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(2 * i, 2), 16)).ToArray();

        // RFC 8032, section 7.1, TEST SHA(abc): the key and R both have the sign bit set
        const string Key = "ec172b93ad5e563bf4932c70e1245034c35467ef2efd4d64ebf819683467e2bf";
        const string Message = "ddaf35a193617abacc417349ae20413112e6fa4e89a97ea20a9eeee64b55d39a2192992a274fc1a836ba3c23a3feebbd454d4423643ce80e2a9ac94fa54ca49f";
        /// <summary>
        /// An Ed25519 signature is R in bytes 0 to 31 followed by S in bytes 32 to 63.
        /// </summary>
        const string Sig = "dc2a4459e7369633a52b1bf277839a00201009a3efbf3ecb69bea2186c26b58909351fc9ac90b3ecfdfbc7c66431e0303dca179c138ac17ad9bef1177331a704";

        [Fact]
        public void RfcVectorVerifies()
        {
            Assert.True(Ed25519Verifier.Verify(Hex(Key), Hex(Message), Hex(Sig)));
        }

        [Fact]
        public void TamperedOrMalformedInputIsRefused()
        {
            byte[] message = Hex(Message), sig = Hex(Sig);
            // A one-bit change in the message must fail verification.
            message[0] ^= 1;
            Assert.False(Ed25519Verifier.Verify(Hex(Key), message, sig));
            // Byte 40 lies in the S half, and the message passed is a fresh untampered copy.
            sig[40] ^= 1;
            Assert.False(Ed25519Verifier.Verify(Hex(Key), Hex(Message), sig));
            // A 31-byte key and a 63-byte signature must return false rather than throw.
            Assert.False(Ed25519Verifier.Verify(Hex(Key).Take(31).ToArray(), Hex(Message), Hex(Sig)));
            Assert.False(Ed25519Verifier.Verify(Hex(Key), Hex(Message), Hex(Sig).Take(63).ToArray()));
        }

        [Fact]
        public void ScalarOfAtLeastTheGroupOrderIsRefused()
        {
            byte[] sig = Hex(Sig);
            // l is the Ed25519 group order.
            BigInteger l = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
            // S is read little-endian, and the appended zero byte keeps the BigInteger
            // non-negative. Adding l leaves S unchanged modulo l, so a verifier that only reduced
            // S would still accept it.
            BigInteger s = new BigInteger(sig.Skip(32).Concat(new byte[1]).ToArray()) + l;
            // S is below l and l is below 2^253, so S + l stays under 2^254. Its low 32 bytes
            // therefore hold the whole value.
            Array.Copy(s.ToByteArray(), 0, sig, 32, 32);
            Assert.False(Ed25519Verifier.Verify(Hex(Key), Hex(Message), sig));
        }
    }

    public class CertificateTests
    {
        [Fact]
        public void SignedCertificateNeedsPayloadAndAValidSignature()
        {
            string error;
            // The device matches and the expiry is in the future, so the check reaches the
            // signature comparison and fails there.
            var session = new SessionData { LicenseType = "ANNUAL", CertificatePayloadJson = "{\"license_id\":1}",
                CertificateSignature = Convert.ToBase64String(new byte[64]), DeviceHash = HardwareFingerprint.GetDeviceId(), ExpiryDate = DateTime.UtcNow.AddDays(30) };
            Assert.False(session.VerifyCertificateLocally(out error));
            Assert.Equal("Application certificate invalid: Cryptographic signature mismatch.", error);

            // An empty payload is refused before any cryptographic check, with its own message.
            session.CertificatePayloadJson = "";
            Assert.False(session.VerifyCertificateLocally(out error));
            Assert.Equal("Application certificate invalid: Missing certificate payload or signature.", error);
        }

        [Fact]
        public void OfflineLifetimeIsBoundToDeviceAndExpiry()
        {
            string error;
            // This licence type has no payload or signature, and the foreign device hash is what
            // fails.
            var session = new SessionData { LicenseType = "OFFLINE_LIFETIME", DeviceHash = "DEV-ANOTHER", ExpiryDate = DateTime.UtcNow.AddDays(1) };
            Assert.False(session.VerifyCertificateLocally(out error));
            Assert.Equal("Device verification failed: Session is bound to another PC.", error);

            session.DeviceHash = HardwareFingerprint.GetDeviceId();
            // The matching device and future expiry pass with no payload or signature at all.
            Assert.True(session.VerifyCertificateLocally(out error));

            // A past expiry fails even on the right device.
            session.ExpiryDate = DateTime.UtcNow.AddDays(-1);
            Assert.False(session.VerifyCertificateLocally(out error));
            Assert.Equal("License validity period has ended.", error);
        }
    }
}
