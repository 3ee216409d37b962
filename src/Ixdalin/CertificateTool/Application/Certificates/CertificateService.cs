/*
 * Creates or reuses the root CA and each additional certificate of a configuration, stores them in
 * LocalMachine\My and runs their exports. HandleRootCA reuses the stored root found by
 * FriendlyName unless it is missing or expired, in which case CertificateHelper creates one.
 * LoadUserCertificate imports a root from a PFX file instead. HandleAdditionalCertificate needs
 * the root returned by either of these, because it recreates a certificate whose issuer is no
 * longer that root and caps its validity at the root's NotAfter. Each public method ends with
 * RunExports on the store copy and returns it.
 */
using Ixdalin.CertificateTool.Application.Helper;
using Ixdalin.CertificateTool.NuGet.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Ixdalin.CertificateTool.Application.Certificates
{
    /// <summary>
    /// Creates, reuses, trusts and exports the certificates of a configuration. Certificates with
    /// keys live in LocalMachine\My, found again by their FriendlyName; the root CA's public part
    /// is trusted in LocalMachine\Root.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class CertificateService
    {
        private readonly ILogger<CertificateService> _logger;
        private readonly CertificateHelper _certificateHelper;

        public CertificateService(ILogger<CertificateService> logger, CertificateHelper certificateHelper)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(ILogger));
            _certificateHelper = certificateHelper ?? throw new ArgumentNullException(nameof(CertificateHelper));
        }

        public X509Certificate2 HandleRootCA(RootCaConfiguration configuration)
        {
            // Reuse depends only on FriendlyName; when several certificates match,
            // FindByFriendlyName returns the one that expires last.
            var rootCA = FindByFriendlyName(configuration.FriendlyName);

            // NotAfter equal to the current local time already counts as expired, so the root is
            // replaced.
            if (rootCA == null || rootCA.NotAfter <= DateTime.Now)
            {
                var now = DateTimeOffset.Now;
                // Validity starts now and runs ValidYears calendar years. ToKeyUsage OR-s the
                // configured flag names into one value.
                var created = _certificateHelper.CreateCA(now, now.AddYears(configuration.ValidYears), configuration.Subject,
                    ToTuples(configuration.SubjectAlternativeNames), ToKeyUsage(configuration.KeyUsageFlags), configuration.KeyLength);
                // Replaced by the store copy, so exports and issuing use the certificate as
                // LocalMachine\My holds it.
                rootCA = ImportRootCA(created, configuration.FriendlyName);
                _logger.LogInformation("Root CA created: " + rootCA.Thumbprint);
            }
            else
            {
                _logger.LogInformation("Root CA reused: " + rootCA.Thumbprint);
            }

            // Exports run on both paths, so a reused root is exported again on every run.
            RunExports(rootCA, configuration.Exports);
            return rootCA;
        }

        public X509Certificate2 LoadUserCertificate(RootCaConfiguration configuration)
        {
            // MachineKeySet and PersistKeySet keep the private key in the machine key store after
            // import, and Exportable lets a Pfx export write the key out again. The file's
            // certificate is not checked for expiry and is imported on every call.
            var userCertificate = X509CertificateLoader.LoadPkcs12FromFile(configuration.CustomRootCaFilePath, configuration.CustomRootCaPassword,
                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            var rootCA = ImportRootCA(userCertificate, configuration.FriendlyName);

            RunExports(rootCA, configuration.Exports);
            return rootCA;
        }

        public X509Certificate2 HandleAdditionalCertificate(X509Certificate2 rootCA, AdditionalCertificateConfiguration configuration)
        {
            var existing = FindByFriendlyName(configuration.Name);
            var certificate = existing;

            // Recreated when forced, absent, expired, or issued by a different root, for example
            // after the root CA was replaced. A null issuer also counts as a mismatch, because
            // null never equals the root's thumbprint.
            if (configuration.AllwaysRecreate || existing == null || existing.NotAfter <= DateTime.Now
                || _certificateHelper.GetIssuer(existing)?.Thumbprint != rootCA.Thumbprint)
            {
                var now = DateTimeOffset.Now;
                // CertificateRequest refuses a certificate that outlives its issuer.
                var until = now.AddYears(configuration.ValidYears);
                // Example: ValidYears 3 under a root that expires in 2 years gives the root's
                // NotAfter as the end date.
                if (until > rootCA.NotAfter)
                    until = rootCA.NotAfter;

                // Null, not an empty collection, is passed when no enhanced key usages are
                // configured.
                OidCollection oids = null;
                if (configuration.EnhancedKeyUsages.Count > 0)
                {
                    oids = new OidCollection();
                    configuration.EnhancedKeyUsages.ForEach(oid => oids.Add(new Oid(oid)));
                }

                var created = _certificateHelper.CreateCertFromParent(rootCA, configuration.IssuedTo, ToTuples(configuration.SubjectAlternativeNames),
                    ToKeyUsage(configuration.KeyUsageFlags), oids, now, until, configuration.KeyLength);
                // The name that FindByFriendlyName matches on a later run.
                created.FriendlyName = configuration.Name;
                _certificateHelper.ImportCertificate(created, StoreName.My, StoreLocation.LocalMachine);

                // The store's copy holds the machine key that the accounts are given access to.
                certificate = _certificateHelper.GetCertificate(created.Thumbprint, StoreName.My, StoreLocation.LocalMachine);
                // Each listed account is granted access on the store copy, one call per account.
                foreach (var account in configuration.Accounts)
                    _certificateHelper.SetAccountAccessPermission(certificate, account);

                // The old certificate is removed only after its replacement is stored, and only
                // with DeleteOld. Without DeleteOld both stay in the store, and later lookups pick
                // whichever expires later.
                if (configuration.DeleteOld && existing != null)
                {
                    _certificateHelper.RemoveCertificate(existing, StoreName.My, StoreLocation.LocalMachine);
                    _logger.LogInformation("Old certificate removed: " + existing.Thumbprint);
                }
            }
            else
            {
                _logger.LogInformation("Certificate reused: " + certificate.Thumbprint);
            }

            RunExports(certificate, configuration.Exports);
            return certificate;
        }

        private X509Certificate2 ImportRootCA(X509Certificate2 rootCA, string friendlyName)
        {
            // The name is set on the passed object itself before import, so the caller's instance
            // changes too.
            rootCA.FriendlyName = friendlyName;
            _certificateHelper.ImportCertificate(rootCA, StoreName.My, StoreLocation.LocalMachine);
            // Root only gets the public part, which makes the chain trusted. The private key stays
            // with the My copy, which is the one returned.
            _certificateHelper.ImportPublicCertificate(rootCA, StoreName.Root, StoreLocation.LocalMachine);
            return _certificateHelper.GetCertificate(rootCA.Thumbprint, StoreName.My, StoreLocation.LocalMachine);
        }

        /// <summary>
        /// The newest certificate in LocalMachine\My with the friendly name, or null.
        /// </summary>
        private static X509Certificate2 FindByFriendlyName(string friendlyName)
        {
            using X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // Ordering by NotAfter, latest first, makes the longest-lived match win.
            return store.Certificates.Where(x => x.FriendlyName == friendlyName).OrderByDescending(x => x.NotAfter).FirstOrDefault();
        }

        private static List<Tuple<string, string>> ToTuples(List<SubjectAlternativeName> sans)
        {
            return sans.Select(san => Tuple.Create(san.Token, san.Value)).ToList();
        }

        private X509KeyUsageFlags ToKeyUsage(List<string> flagNames)
        {
            // Example: ["KeyCertSign", "CrlSign"] gives KeyCertSign | CrlSign. An empty list gives
            // None.
            return flagNames.Aggregate(X509KeyUsageFlags.None, (flags, name) => flags | _certificateHelper.StringToX509KeyUsageFlag(name));
        }

        private void RunExports(X509Certificate2 cert, List<ExportConfiguration> exports)
        {
            foreach (var export in exports)
            {
                switch (export.Type)
                {
                    case ExportType.Cer:
                        // GetFullPath resolves a relative path against the current directory, so a
                        // bare file name such as "root.cer" still yields a folder to create.
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(export.Path)));
                        File.WriteAllBytes(export.Path, cert.Export(X509ContentType.Cert));
                        break;
                    case ExportType.Pfx:
                        var folder = Path.GetDirectoryName(Path.GetFullPath(export.Path));
                        Directory.CreateDirectory(folder);
                        File.WriteAllBytes(export.Path, cert.Export(X509ContentType.Pfx, export.Password));
                        // Permissions are set on the whole folder after the key file is written
                        // into it.
                        FileSystemHelper.SetAdminOnlyFolderPermission(folder);
                        break;
                    case ExportType.Json:
                        // The target file must already exist. Its JSON is read, the value at
                        // JsonChildNames is set to the thumbprint, and the file is rewritten. No
                        // folder is created for this type.
                        File.WriteAllText(export.Path, JsonFileHelper.ReplaceJson(File.ReadAllText(export.Path), export.JsonChildNames, cert.Thumbprint));
                        break;
                }
                // Logged once per export, after it completes.
                _logger.LogInformation($"Exported {export.Type} to {export.Path}");
            }
        }
    }
}
