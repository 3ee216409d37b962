/*
 * Root CA settings, read from the configuration file's RootCA object or from the override's.
 * CertificateService uses Subject, ValidYears, KeyLength and KeyUsageFlags to create a root,
 * FriendlyName to find it again, and the CustomRootCa pair to load a PFX instead; Exports apply in
 * both cases.
 */
using System.Collections.Generic;

namespace Ixdalin.CertificateTool.NuGet.Configuration
{
    public class RootCaConfiguration
    {
        public string Subject { get; set; }
        public string FriendlyName { get; set; }
        public int ValidYears { get; set; }
        /// <summary>0 leaves the default key length of the root CA.</summary>
        public int KeyLength { get; set; }
        /// <summary>Single X509KeyUsageFlags names, OR-ed together.</summary>
        public List<string> KeyUsageFlags { get; set; } = new();
        public List<SubjectAlternativeName> SubjectAlternativeNames { get; set; } = new();
        public bool IgnoreSubjectAlternativeNames { get; set; }
        public string CustomRootCaFilePath { get; set; }
        public string CustomRootCaPassword { get; set; }
        public List<ExportConfiguration> Exports { get; set; } = new();
    }
}
