/*
 * Builds RSA certificates with the .NET CertificateRequest API and manages them in Windows
 * certificate stores. CreateCA produces a self-signed CA with subject alternative names, basic
 * constraints, key usage, enhanced key usage and a subject key identifier. CreateCertFromParent
 * signs an end-entity certificate with a parent and copies the parent's subject key identifier
 * into an authority key identifier extension; both creators turn (token, value) pairs into SAN
 * entries through AddSan. ImportCertificate stores a certificate with a persisted machine key,
 * then SetAccountAccessPermission, helped by CheckAccountName and FindKeyLocation, grants the
 * built-in Administrators group read access to that key file on disk. The remaining members look
 * up, remove, or find the issuer of stored certificates.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace Ixdalin.CertificateTool.Application.Certificates
{
    [SupportedOSPlatform("windows")]
    public class CertificateHelper
    {
        private readonly ILogger<CertificateHelper> _logger;

        public CertificateHelper(ILogger<CertificateHelper> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(ILogger));
        }

        /// <summary>
        /// Creates a self-signed CA valid from from to until, and a keyLength of 0 selects 4096
        /// bits. The subject is passed to CertificateRequest as given, so it must already be a
        /// distinguished name such as "CN=Root".
        /// </summary>
        public X509Certificate2 CreateCA(DateTimeOffset from, DateTimeOffset until, string subject, List<Tuple<string, string>> alternativeNames, X509KeyUsageFlags keyUsageFlags, int keyLength = 0)
        {
            // A fresh GUID as key container name gives every call its own key container instead of
            // opening an existing one.
            CspParameters cp = new CspParameters(24, "Microsoft Enhanced RSA and AES Cryptographic Provider", Guid.NewGuid().ToString());
            if (keyLength == 0)
                keyLength = 4096;

            using var RSA = new RSACryptoServiceProvider(keyLength, cp);
            var request = new CertificateRequest(subject, RSA, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            var sanBuilder = new SubjectAlternativeNameBuilder();
            foreach (var sanName in alternativeNames)
                AddSan(sanBuilder, sanName.Item1, sanName.Item2);

            request.CertificateExtensions.Add(sanBuilder.Build());
            // Marks the certificate as a CA whose path length constraint of 3 allows at most three
            // further CA levels below it; the extension is not marked critical.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 3, false));
            // Key usage is taken exactly as given, with nothing added, so a CA meant to sign
            // certificates needs KeyCertSign in keyUsageFlags.
            request.CertificateExtensions.Add(new X509KeyUsageExtension(keyUsageFlags, false));

            // For Ca
            var oids = new OidCollection
            {
                new Oid("1.3.6.1.5.5.7.3.1"),
                new Oid("1.3.6.1.5.5.7.3.2")
            };
            // The two OIDs are the standard TLS server and client authentication purposes.
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(oids, false));

            // The identifier is derived from the public key; CreateCertFromParent requires it on
            // any parent and copies it into the child.
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

            // The certificate is signed with its own key and comes back with that private key
            // associated.
            var cert = request.CreateSelfSigned(from, until);

            return cert;
        }

        /// <summary>
        /// Issues an end-entity certificate for CN=issuedTo, signed by parentCert, which must carry
        /// a private key and a subject key identifier extension. keySpec, when given, sets the CSP
        /// key number; a null oids omits enhanced key usage.
        /// </summary>
        public X509Certificate2 CreateCertFromParent(X509Certificate2 parentCert, string issuedTo, List<Tuple<string, string>> alternativeNames, X509KeyUsageFlags keyUsageFlags, OidCollection oids, DateTimeOffset from, DateTimeOffset until, int keyLength = 4096, KeyNumber? keySpec = null)
        {
            CspParameters cp = new CspParameters(24, "Microsoft Enhanced RSA and AES Cryptographic Provider", Guid.NewGuid().ToString());
            if (keySpec.HasValue)
                cp.KeyNumber = (int)keySpec.Value;

            using RSACryptoServiceProvider RSA = new RSACryptoServiceProvider(keyLength, cp);
            var request = new CertificateRequest($"CN={issuedTo}", RSA, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Not a CA and no path length constraint, so this certificate cannot be used to issue
            // others.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(keyUsageFlags, false));

            var subjectKeyIdentifierExtension = parentCert.Extensions["2.5.29.14"];
            byte[] rawSubjectKeyIdentifer = subjectKeyIdentifierExtension?.RawData;
            if (rawSubjectKeyIdentifer == null)
            {
                _logger.LogError("Parent certificate missing 'Subject Key Identifier'");
                throw new InvalidOperationException("Parent certificate missing 'Subject Key Identifier'");
            }

            // 'Subject Key Identifier' has two header bytes
            var rawKeyId = new ArraySegment<byte>(rawSubjectKeyIdentifer, 2, rawSubjectKeyIdentifer.Length - 2);
            // The authority key identifier is assembled by hand as four header bytes followed by
            // the parent's key identifier. Example: a 22-byte RawData leaves a 20-byte identifier,
            // so this array is 24 bytes and the identifier is copied in at offset 4.
            var authorityKeyIdentifier = new byte[rawKeyId.Count + 4];

            authorityKeyIdentifier[0] = 0x30; //KEYID
            authorityKeyIdentifier[1] = 0x16;

            authorityKeyIdentifier[2] = 0x80; // CONTEXT SPECIFIC
            authorityKeyIdentifier[3] = 0x14;

            rawKeyId.CopyTo(authorityKeyIdentifier, 4);

            const string AUTH_KEY_IDENTIFIER_OID = "2.5.29.35";
            // Added non-critical under the authority key identifier OID, linking this certificate
            // to the parent's subject key identifier.
            request.CertificateExtensions.Add(new X509Extension(AUTH_KEY_IDENTIFIER_OID, authorityKeyIdentifier, false));


            // SAN pairs go through the same AddSan rules as in CreateCA, so unknown tokens are
            // dropped.
            var sanBuilder = new SubjectAlternativeNameBuilder();
            foreach (var sanName in alternativeNames)
                AddSan(sanBuilder, sanName.Item1, sanName.Item2);

            request.CertificateExtensions.Add(sanBuilder.Build());

            // For Server Authentication
            if (oids != null)
            {
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(oids, false));
            }

            // Giving the new certificate its own subject key identifier lets it serve as
            // parentCert in a later call.
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

            // The serial number is the current Unix time in ticks (100 ns) as 8 little-endian
            // bytes, so certificates issued one after another under the same root get distinct serials.
            DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            long ticksSince1970 = (DateTime.UtcNow - dateTime).Ticks;
            byte[] serialNumber = BitConverter.GetBytes(ticksSince1970);
            // Create signs with parentCert's private key and throws if from..until falls outside
            // the parent's validity period.
            var X509Cert = request.Create(parentCert, from, until, serialNumber);

            _logger.LogInformation("Sub-certificate created: " + X509Cert.Thumbprint);

            // Create returns a certificate holding only the public key; the returned copy is the
            // one that carries the new private key.
            return X509Cert.CopyWithPrivateKey(RSA);
        }

        /// <summary>
        /// Adds one SAN entry for "dns", for "uri" or "url" (both become a URI), or for "ip".
        /// Tokens are compared exactly and case-sensitively, and any other token is ignored without
        /// error. new Uri throws on a relative or malformed value, and IPAddress.Parse throws on an
        /// invalid address.
        /// </summary>
        public void AddSan(SubjectAlternativeNameBuilder alternativeNameBuilder, string token, string sanName)
        {
            if (token == SupportedSanToken.Dns)
            {
                alternativeNameBuilder.AddDnsName(sanName);
            }
            else if (token == SupportedSanToken.Uri || token == SupportedSanToken.Url)
            {
                alternativeNameBuilder.AddUri(new Uri(sanName));
            }

            else if (token == SupportedSanToken.Ip)
            {
                alternativeNameBuilder.AddIpAddress(IPAddress.Parse(sanName));
            }
        }

        /// <summary>
        /// The PFX round trip with MachineKeySet and PersistKeySet puts the private key into a
        /// persisted machine key container, which SetAccountAccessPermission then has to find as a
        /// file.
        /// </summary>
        public void ImportCertificate(X509Certificate2 cert, StoreName storeName, StoreLocation storeLocation)
        {
            using X509Store store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadWrite);
            var rawData = cert.Export(X509ContentType.Pfx, "<pfx-password>");
            var certificationWithPrivateKey = new X509Certificate2(rawData, "<pfx-password>",
                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

            store.Add(certificationWithPrivateKey);
            store.Close();

            // S-1-5-32-544 is the well-known SID of the built-in Administrators group; translating
            // it yields the localized account name that the permission step resolves again.
            SecurityIdentifier securityIdentifier = new SecurityIdentifier("S-1-5-32-544");
            var adminGroupAccountName = securityIdentifier.Translate(typeof(NTAccount)).Value;
            SetAccountAccessPermission(certificationWithPrivateKey, adminGroupAccountName);
        }

        /// <summary>
        /// This method imports the public key of a certificated in a store for trusted certificates.  
        /// </summary>
        public void ImportPublicCertificate(X509Certificate2 cert, StoreName storeName, StoreLocation storeLocation)
        {
            using X509Store store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadWrite);
            // Exporting as Cert drops the private key, so only the public certificate enters the
            // store. The friendly name is not part of that export and is copied separately.
            using var publicCertificate = new X509Certificate2(cert.Export(X509ContentType.Cert), "");
            publicCertificate.FriendlyName = cert.FriendlyName;

            store.Add(publicCertificate);
            store.Close();
        }

        public void RemoveCertificate(X509Certificate2 cert, StoreName storeName, StoreLocation storeLocation)
        {
            // Looking the certificate up by thumbprint removes the store's own entry; when nothing
            // matches this is null and store.Remove throws ArgumentNullException.
            var storedCertificate = GetCertificate(cert.Thumbprint, storeName, storeLocation);

            using X509Store store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(storedCertificate);
            store.Close();
        }

        public X509Certificate2 GetCertificate(string thumbprint, StoreName storeName, StoreLocation storeLocation)
        {
            using X509Store store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);

            // Thumbprints are compared by exact string against the store's uppercase hex form, so
            // a lowercase or spaced value finds nothing and null is returned.
            var cert = store.Certificates.OfType<X509Certificate2>().FirstOrDefault(x => x.Thumbprint == thumbprint);
            store.Close();
            return cert;
        }

        /// <summary>
        /// A certificate whose subject equals its issuer is treated as self-signed and returned
        /// itself. Otherwise the second chain element is returned, or null when only the leaf was
        /// found. The result of Build is not checked, so an issuer is returned even from a chain
        /// that does not validate.
        /// </summary>
        public X509Certificate2 GetIssuer(X509Certificate2 leafCert)
        {
            if (leafCert.Subject == leafCert.Issuer)
            {
                return leafCert;
            }
            else
            {
                X509Chain chain = new X509Chain();
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.Build(leafCert);

                X509Certificate2 issuer = null;

                if (chain.ChainElements.Count > 1)
                {
                    issuer = chain.ChainElements[1].Certificate;
                }

                chain.Reset();
                return issuer;
            }
        }

        /// <summary>
        /// Transforms a key usage flags as string to the enum X509KeyUsageFlags.
        /// </summary>
        public X509KeyUsageFlags StringToX509KeyUsageFlag(string flagString)
        {
            // IsDefined is case-sensitive and accepts only a single member name such as
            // "DigitalSignature". A differently cased name or a combination like "KeyCertSign,
            // CrlSign" therefore throws here.
            if (Enum.IsDefined(typeof(X509KeyUsageFlags), flagString))
                return (X509KeyUsageFlags)Enum.Parse(typeof(X509KeyUsageFlags), flagString, true);
            else
                throw new Exception($"X509KeyUsageFlag: \"{flagString}\" is not supported.");
        }

        /// <summary>
        /// Grants accountName read access to cert's private key file. An unresolvable account is
        /// logged and leaves the file unchanged. A key whose name, folder or file cannot be found
        /// throws.
        /// </summary>
        public void SetAccountAccessPermission(X509Certificate2 cert, string accountName)
        {
            if (!CheckAccountName(accountName))
            {
                return;
            }
            // CNG keys expose their file name as UniqueName. Legacy CSP keys fall back to the
            // unique container name, which is their file name.
            var rsaCng = cert.GetRSAPrivateKey() as RSACng;
            string keyFileName = rsaCng?.Key.UniqueName;

            if (keyFileName == null)
            {
                var rsaCryptoServiceProvider = cert.GetRSAPrivateKey() as RSACryptoServiceProvider;
                keyFileName = rsaCryptoServiceProvider?.CspKeyContainerInfo.UniqueKeyContainerName;
            }

            if (keyFileName == null)
            {
                _logger.LogError("Could not get location of private key.");
                throw new Exception("Could not get location of private key.");
            }

            string keyLocation = FindKeyLocation(keyFileName);

            if (keyLocation == null)
            {
                _logger.LogError("Certificate private key cannot be found on disk");
                throw new Exception("Certificate private key cannot be found on disk");
            }

            // FindKeyLocation returns only the folder, so the key file name is joined back onto it
            // here.
            FileInfo file = new FileInfo($"{keyLocation}\\{keyFileName}");

            if (!file.Exists)
            {
                _logger.LogError("Certificate private key is not accessible");
                throw new Exception("Certificate private key is not accessible");
            }

            FileSecurity fileSecurity = file.GetAccessControl();
            NTAccount account = new NTAccount(accountName);
            // The allow rule is added to the file's existing ACL; earlier rules stay in place.
            fileSecurity.AddAccessRule(new FileSystemAccessRule(account, FileSystemRights.Read, AccessControlType.Allow));
            file.SetAccessControl(fileSecurity);
        }

        /// <summary>
        /// Looks first in the legacy CSP machine key folder and then in the CNG key folder, both
        /// under the common application data folder. Returns the folder that holds a file named
        /// keyFileName, or null. Directory.GetFiles throws if a folder is missing.
        /// </summary>
        private static string FindKeyLocation(string keyFileName)
        {
            const string MACHINE_KEY_PATH = "\\Microsoft\\Crypto\\RSA\\MachineKeys";
            const string CERTIFICATE_KEYS_PATH = "\\Microsoft\\Crypto\\Keys";

            var programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var firstLocationFile = Directory.GetFiles(programDataPath + MACHINE_KEY_PATH, keyFileName);

            if (firstLocationFile.Length != 0)
                return programDataPath + MACHINE_KEY_PATH;

            var secondLocationFile = Directory.GetFiles(programDataPath + CERTIFICATE_KEYS_PATH, keyFileName);

            if (secondLocationFile.Length != 0)
                return programDataPath + CERTIFICATE_KEYS_PATH;

            return null;
        }

        /// <summary>
        /// Translating the name to a SID shows that the account exists; any failure is logged and
        /// returns false instead of throwing.
        /// </summary>
        private bool CheckAccountName(string accountName)
        {
            try
            {
                NTAccount account = new NTAccount(accountName);
                account.Translate(typeof(SecurityIdentifier));
            }
            catch (Exception)
            {
                _logger.LogError($"Account name {accountName} is invalid.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The SAN tokens AddSan recognizes, matched exactly in lower case.
        /// </summary>
        public static class SupportedSanToken
        {
            public const string Dns = "dns";
            public const string Uri = "uri";
            public const string Url = "url";
            public const string Ip = "ip";
        }
    }
}
