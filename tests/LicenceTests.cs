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
        static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
        readonly string url = AppConfig.CentralLicenseApiUrl, key = AppConfig.Ed25519PublicKeyBase64, version = AppConfig.AppVersion;

        public void Dispose()
        {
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
        static byte[] Hex(string s) => Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(2 * i, 2), 16)).ToArray();

        // RFC 8032, section 7.1, TEST 1 and TEST 3
        const string Key1 = "d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a";
        const string Sig1 = "e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b";
        const string Key3 = "fc51cd8e6218a1a38da47ed00230f0580816ed13ba3303ac5deb911548908025";
        const string Sig3 = "6291d657deec24024827e69c3abe01a30ce548a284743a445e3680d7db5ac3ac18ff9b538d16f290ae67f760984dc6594a7c15e9716ed28dc027beceea1ec40a";

        [Theory]
        [InlineData(Key1, "", Sig1)]
        [InlineData(Key3, "af82", Sig3)]
        public void RfcVectorsVerify(string key, string message, string signature)
        {
            Assert.True(Ed25519Verifier.Verify(Hex(key), Hex(message), Hex(signature)));
        }

        [Fact]
        public void TamperedOrMalformedInputIsRefused()
        {
            byte[] sig = Hex(Sig3);
            Assert.False(Ed25519Verifier.Verify(Hex(Key3), Hex("af83"), sig));
            sig[40] ^= 1;
            Assert.False(Ed25519Verifier.Verify(Hex(Key3), Hex("af82"), sig));
            Assert.False(Ed25519Verifier.Verify(Hex(Key3).Take(31).ToArray(), Hex("af82"), Hex(Sig3)));
            Assert.False(Ed25519Verifier.Verify(Hex(Key3), Hex("af82"), Hex(Sig3).Take(63).ToArray()));
        }

        [Fact]
        public void ScalarOfAtLeastTheGroupOrderIsRefused()
        {
            byte[] sig = Hex(Sig1);
            BigInteger l = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
            BigInteger s = new BigInteger(sig.Skip(32).Concat(new byte[1]).ToArray()) + l;
            Array.Copy(s.ToByteArray(), 0, sig, 32, 32);
            Assert.False(Ed25519Verifier.Verify(Hex(Key1), new byte[0], sig));
        }
    }

    public class CertificateTests
    {
        [Fact]
        public void SignedCertificateNeedsPayloadAndAValidSignature()
        {
            string error;
            var session = new SessionData { LicenseType = "ANNUAL", CertificatePayloadJson = "{\"license_id\":1}",
                CertificateSignature = Convert.ToBase64String(new byte[64]), DeviceHash = HardwareFingerprint.GetDeviceId(), ExpiryDate = DateTime.UtcNow.AddDays(30) };
            Assert.False(session.VerifyCertificateLocally(out error));
            Assert.Equal("Application certificate invalid: Cryptographic signature mismatch.", error);

            session.CertificatePayloadJson = "";
            Assert.False(session.VerifyCertificateLocally(out error));
            Assert.Equal("Application certificate invalid: Missing certificate payload or signature.", error);
        }

        [Fact]
        public void OfflineLifetimeIsBoundToDeviceAndExpiry()
        {
            string error;
            var session = new SessionData { LicenseType = "OFFLINE_LIFETIME", DeviceHash = "DEV-ANOTHER", ExpiryDate = DateTime.UtcNow.AddDays(1) };
            Assert.False(session.VerifyCertificateLocally(out error));
            Assert.Equal("Device verification failed: Session is bound to another PC.", error);

            session.DeviceHash = HardwareFingerprint.GetDeviceId();
            Assert.True(session.VerifyCertificateLocally(out error));

            session.ExpiryDate = DateTime.UtcNow.AddDays(-1);
            Assert.False(session.VerifyCertificateLocally(out error));
            Assert.Equal("License validity period has ended.", error);
        }
    }
}
