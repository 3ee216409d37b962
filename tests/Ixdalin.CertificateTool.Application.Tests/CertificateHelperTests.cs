/*
 * Store-free tests of CertificateHelper: how SAN tokens are added to a builder, how key usage
 * names are parsed, and what issuer a self-signed certificate resolves to.
 */
using Ixdalin.CertificateTool.Application.Certificates;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Ixdalin.CertificateTool.Application.Tests
{
    public class CertificateHelperTests
    {
        private readonly CertificateHelper _helper = new(NullLogger<CertificateHelper>.Instance);

        [Fact]
        public void AddSan_AddsKnownTokensAndSkipsUnknown()
        {
            var builder = new SubjectAlternativeNameBuilder();

            _helper.AddSan(builder, "dns", "host.example");
            _helper.AddSan(builder, "uri", "https://uri.example/");
            _helper.AddSan(builder, "url", "https://url.example/");
            _helper.AddSan(builder, "ip", "127.0.0.1");
            // Tokens are matched case-sensitively, so this uppercase entry is not added. That is
            // why CertificateConfiguration.UpdateToken lower-cases tokens first. The email token
            // is not supported at all.
            _helper.AddSan(builder, "DNS", "upper.example");
            _helper.AddSan(builder, "email", "someone@example");

            // The built extension is parsed back, so the assertions check the encoded names rather
            // than the builder's state.
            var san = new X509SubjectAlternativeNameExtension(builder.Build().RawData);
            Assert.Equal(new[] { "host.example" }, san.EnumerateDnsNames());
            Assert.Equal("127.0.0.1", Assert.Single(san.EnumerateIPAddresses()).ToString());
            var formatted = san.Format(false);
            Assert.Contains("https://uri.example/", formatted);
            Assert.Contains("https://url.example/", formatted);
            // Unknown tokens are dropped without an error, unlike a bad IP value below.
            Assert.DoesNotContain("someone", formatted);
        }

        [Fact]
        public void AddSan_MalformedIpThrows()
        {
            // An IP value is parsed, so a malformed one throws FormatException instead of being
            // skipped.
            Assert.Throws<FormatException>(() => _helper.AddSan(new SubjectAlternativeNameBuilder(), "ip", "not-an-ip"));
        }

        [Fact]
        public void StringToX509KeyUsageFlag_TakesSingleExactNamesOnly()
        {
            Assert.Equal(X509KeyUsageFlags.KeyCertSign, _helper.StringToX509KeyUsageFlag("KeyCertSign"));
            // Neither a comma-separated list nor a wrong case is accepted. Configurations
            // therefore list each flag as its own entry, and the caller OR-s them.
            Assert.Throws<Exception>(() => _helper.StringToX509KeyUsageFlag("KeyCertSign, CrlSign"));
            Assert.Throws<Exception>(() => _helper.StringToX509KeyUsageFlag("keycertsign"));
        }

        [Fact]
        public void GetIssuer_OfSelfSignedCertificateIsItself()
        {
            using var rsa = RSA.Create(2048);
            using var cert = new CertificateRequest("CN=Self", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));

            // Assert.Same: the very instance passed in comes back, not a copy.
            Assert.Same(cert, _helper.GetIssuer(cert));
        }
    }
}
