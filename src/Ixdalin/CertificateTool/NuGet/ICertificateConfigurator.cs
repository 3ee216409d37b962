using Ixdalin.CertificateTool.NuGet.Configuration;
using Microsoft.Extensions.Logging;

namespace Ixdalin.CertificateTool.NuGet
{
    /// <summary>
    /// Implemented by a custom configurator DLL. The certificate tool runs PreExecution before any
    /// certificate is created and PostExecution after all of them are handled.
    /// </summary>
    public interface ICertificateConfigurator
    {
        void PreExecution(ILogger logger, CertificateConfiguration configuration);

        void PostExecution(ILogger logger, CertificateConfiguration configuration);
    }
}
