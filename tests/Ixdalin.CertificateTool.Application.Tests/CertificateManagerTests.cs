/*
 * Tests CertificateManager's load and apply steps against real files in temporary folders. Each
 * test checks the state reached before the first step that needs the Windows certificate store,
 * which throws on other platforms. ConfigurationJson supplies a root with an uppercase SAN token,
 * a Web certificate with an IP SAN and a JSON export, and a Mail certificate that sets
 * IgnoreSubjectAlternativeNames. FakeLogger instances let the tests assert on logged messages.
 */
using Ixdalin.CertificateTool.Application.Certificates;
using Ixdalin.CertificateTool.Application.DllHelper;
using Ixdalin.CertificateTool.NuGet.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging.Testing;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Xunit;

namespace Ixdalin.CertificateTool.Application.Tests
{
    public class CertificateManagerTests
    {
        /// <summary>
        /// "DNS" and "Ip" are deliberately not lowercase so the load step's lower-casing can be
        /// checked. Mail leaves out KeyLength and SANs.
        /// </summary>
        private const string ConfigurationJson = """
            {
              "RootCA": {
                "Subject": "CN=Test Root", "FriendlyName": "Test Root", "ValidYears": 5,
                "KeyUsageFlags": [ "KeyCertSign" ],
                "SubjectAlternativeNames": [ { "Token": "DNS", "Value": "root.example" } ],
                "Exports": [ { "Type": "Cer", "Path": "root.cer" } ]
              },
              "AdditionalCertificates": [
                { "Name": "Web", "IssuedTo": "web.example", "ValidYears": 1, "AllwaysRecreate": true,
                  "SubjectAlternativeNames": [ { "Token": "Ip", "Value": "127.0.0.1" } ],
                  "Exports": [ { "Type": "Json", "Path": "app.json", "JsonChildNames": [ "Tls", "Thumbprint" ] } ] },
                { "Name": "Mail", "IssuedTo": "mail.example", "IgnoreSubjectAlternativeNames": true }
              ]
            }
            """;

        private readonly FakeLogger<CertificateManager> _logger = new();
        private readonly FakeLogger<ConfiguratorLoader> _loaderLogger = new();

        /// <summary>
        /// A fresh manager per test. Only the manager and loader loggers are fakes, because only
        /// their messages are asserted.
        /// </summary>
        private CertificateManager CreateManager() =>
            new(_logger, new ConfiguratorLoader(_loaderLogger),
                new CertificateService(NullLogger<CertificateService>.Instance, new CertificateHelper(NullLogger<CertificateHelper>.Instance)));

        private static string WriteFile(string folder, string name, string content)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// A unique folder per call keeps tests from reading each other's files.
        /// </summary>
        private static string NewFolder() => Path.Combine(Path.GetTempPath(), "certtool-" + Guid.NewGuid());

        [Fact]
        public void LoadConfiguration_ReadsFileAndLowerCasesTokens()
        {
            var manager = CreateManager();

            // The path is wrapped in single quotes, which LoadConfiguration is expected to accept.
            manager.LoadConfiguration("'" + WriteFile(NewFolder(), "certificates.json", ConfigurationJson) + "'");

            var configuration = manager.Configuration;
            Assert.Equal("CN=Test Root", configuration.RootCA.Subject);
            Assert.Equal("dns", configuration.RootCA.SubjectAlternativeNames.Single().Token);
            Assert.Equal(ExportType.Cer, configuration.RootCA.Exports.Single().Type);
            var web = configuration.AdditionalCertificates[0];
            Assert.Equal("ip", web.SubjectAlternativeNames.Single().Token);
            // Not set in the file, so the property's default of 4096 remains.
            Assert.Equal(4096, web.KeyLength);
            Assert.Equal(new[] { "Tls", "Thumbprint" }, web.Exports.Single().JsonChildNames);
            Assert.Null(configuration.CustomConfiguratorDllName);
            // With no CustomConfiguratorDllName and no DLL named after the file beside it, the
            // manager logs this message and goes on.
            Assert.Contains(_logger.Collector.GetSnapshot(), r => r.Message == "No configurator dll found.");
        }

        [Fact]
        public void ApplyConfiguration_MergesOverrideBeforeLoadingTheCustomRootCa()
        {
            var folder = NewFolder();
            var manager = CreateManager();
            manager.LoadConfiguration(WriteFile(folder, "certificates.json", ConfigurationJson));

            using var rsa = RSA.Create(2048);
            using var customRoot = new CertificateRequest("CN=Customer Root", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddYears(1));
            var pfxPath = Path.Combine(folder, "customer.pfx");
            File.WriteAllBytes(pfxPath, customRoot.Export(X509ContentType.Pfx, "secret"));

            // $$ makes single braces literal JSON while {{...}} interpolates. Serializing pfxPath
            // escapes backslashes in a Windows path.
            var certConfigOverride = JsonSerializer.Deserialize<CertificateConfigurationOverride>($$"""
                {
                  "RootCA": {
                    "CustomRootCaFilePath": {{JsonSerializer.Serialize(pfxPath)}}, "CustomRootCaPassword": "secret",
                    "SubjectAlternativeNames": [ { "Token": "dns", "Value": "root.example" }, { "Token": "dns", "Value": "override.example" } ],
                    "Exports": [ { "Type": "Pfx", "Path": "root.pfx", "Password": "x" } ]
                  },
                  "AdditionalCertificate": {
                    "DeleteOld": true,
                    "SubjectAlternativeNames": [ { "Token": "dns", "Value": "127.0.0.1" }, { "Token": "dns", "Value": "extra.example" } ]
                  }
                }
                """);

            // The PFX loads from the override's path; setting its FriendlyName is the first step
            // that needs Windows.
            Assert.Throws<PlatformNotSupportedException>(() => manager.ApplyConfiguration(certConfigOverride));

            // The override's path and password replace the unset ones, and its export is appended
            // after the file's, giving Cer then Pfx. root.example appears once in the expected
            // list, although both the file and the override name it.
            var rootCA = manager.Configuration.RootCA;
            Assert.Equal(pfxPath, rootCA.CustomRootCaFilePath);
            Assert.Equal("secret", rootCA.CustomRootCaPassword);
            Assert.Equal(new[] { ExportType.Cer, ExportType.Pfx }, rootCA.Exports.Select(e => e.Type));
            Assert.Equal(new[] { "root.example", "override.example" }, rootCA.SubjectAlternativeNames.Select(s => s.Value));
            var web = manager.Configuration.AdditionalCertificates[0];
            var mail = manager.Configuration.AdditionalCertificates[1];
            // Web ends with the override's names. Mail stays empty because it ignores SANs, yet it
            // still receives DeleteOld.
            Assert.Equal(new[] { "127.0.0.1", "extra.example" }, web.SubjectAlternativeNames.Select(s => s.Value));
            Assert.Empty(mail.SubjectAlternativeNames);
            Assert.True(web.DeleteOld && mail.DeleteOld);
            Assert.True(web.AllwaysRecreate);
            // AllwaysRecreate is absent from the override, so each certificate keeps its
            // configured value.
            Assert.False(mail.AllwaysRecreate);
            // The failure came before any certificate was recorded.
            Assert.Empty(manager.Certificates);
        }

        [Fact]
        public void LoadConfiguration_LoadsConfiguratorBesideConfiguration_AndApplyRunsItsPreExecution()
        {
            // The example's DLL is copied into the test output; a configuration with its base name
            // beside it makes LoadConfiguration load it.
            var manager = CreateManager();
            // The configuration file is written into the test output folder so that its base name
            // matches the copied ExampleConfigurator.dll.
            manager.LoadConfiguration(WriteFile(AppContext.BaseDirectory, "ExampleConfigurator.json", ConfigurationJson));

            Assert.Equal(Path.Combine(AppContext.BaseDirectory, "ExampleConfigurator.dll"), manager.Configuration.CustomConfiguratorDllName);
            // The self-signed root CA is looked up in LocalMachine\My, which Linux does not have.
            Assert.Throws<CryptographicException>(() => manager.ApplyConfiguration());
            // PreExecution ran before the store failure. Every certificate, Mail included despite
            // IgnoreSubjectAlternativeNames, now has the machine name as a DNS entry.
            Assert.All(manager.Configuration.AdditionalCertificates,
                c => Assert.Contains(c.SubjectAlternativeNames, s => s.Token == "dns" && s.Value == Environment.MachineName));
        }

        [Fact]
        public void LoadConfiguration_WithMissingConfigurator_LogsAndRunsOnWithoutIt()
        {
            var manager = CreateManager();
            manager.LoadConfiguration(WriteFile(NewFolder(), "certificates.json",
                ConfigurationJson.Replace("\"RootCA\"", "\"CustomConfiguratorDllName\": \"MissingConfigurator.dll\", \"RootCA\"")));

            // A DLL that cannot be loaded is only logged, and loading the configuration completes.
            Assert.Contains(_loaderLogger.Collector.GetSnapshot(), r => r.Message.StartsWith("Could not load dll"));
            Assert.Throws<CryptographicException>(() => manager.ApplyConfiguration());
            // No configurator ran, so Web keeps just its own IP entry.
            Assert.Single(manager.Configuration.AdditionalCertificates[0].SubjectAlternativeNames);
        }
    }
}
