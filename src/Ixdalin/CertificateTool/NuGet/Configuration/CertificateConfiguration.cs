using System.Collections.Generic;

namespace Ixdalin.CertificateTool.NuGet.Configuration
{
    public class CertificateConfiguration
    {
        public string CustomConfiguratorDllName { get; set; }
        public RootCaConfiguration RootCA { get; set; } = new();
        public List<AdditionalCertificateConfiguration> AdditionalCertificates { get; set; } = new();

        /// <summary>
        /// Lower-cases every SAN token, so "DNS" in a file meets the lowercase supported tokens.
        /// </summary>
        public void UpdateToken()
        {
            RootCA.SubjectAlternativeNames.ForEach(san => san.Token = san.Token?.ToLowerInvariant());
            AdditionalCertificates.ForEach(certificate =>
                certificate.SubjectAlternativeNames.ForEach(san => san.Token = san.Token?.ToLowerInvariant()));
        }
    }
}
