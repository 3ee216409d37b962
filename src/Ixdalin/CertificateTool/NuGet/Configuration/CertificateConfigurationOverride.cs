using System.Collections.Generic;

namespace Ixdalin.CertificateTool.NuGet.Configuration
{
    /// <summary>
    /// The user override file. A value left out (null) keeps the configured one.
    /// </summary>
    public class CertificateConfigurationOverride
    {
        public RootCaConfiguration RootCA { get; set; }
        public AdditionalCertificateOverride AdditionalCertificate { get; set; }
    }

    /// <summary>
    /// Applied to every additional certificate of the configuration.
    /// </summary>
    public class AdditionalCertificateOverride
    {
        public bool? DeleteOld { get; set; }
        public bool? AllwaysRecreate { get; set; }
        public List<SubjectAlternativeName> SubjectAlternativeNames { get; set; } = new();
    }
}
