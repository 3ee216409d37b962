using System.Collections.Generic;

namespace Ixdalin.CertificateTool.NuGet.Configuration
{
    public class AdditionalCertificateConfiguration
    {
        public string Name { get; set; }
        public string IssuedTo { get; set; }
        public int ValidYears { get; set; }
        public int KeyLength { get; set; } = 4096;
        /// <summary>Single X509KeyUsageFlags names, OR-ed together.</summary>
        public List<string> KeyUsageFlags { get; set; } = new();
        /// <summary>Enhanced key usage OIDs, for example 1.3.6.1.5.5.7.3.1 for server authentication.</summary>
        public List<string> EnhancedKeyUsages { get; set; } = new();
        public List<SubjectAlternativeName> SubjectAlternativeNames { get; set; } = new();
        public bool IgnoreSubjectAlternativeNames { get; set; }
        public bool DeleteOld { get; set; }
        public bool AllwaysRecreate { get; set; }
        /// <summary>Account names that get read access to the private key.</summary>
        public List<string> Accounts { get; set; } = new();
        public List<ExportConfiguration> Exports { get; set; } = new();
    }
}
