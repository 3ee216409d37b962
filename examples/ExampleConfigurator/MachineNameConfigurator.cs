using Ixdalin.CertificateTool.NuGet;
using Ixdalin.CertificateTool.NuGet.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;

namespace ExampleConfigurator
{
    /// <summary>
    /// The configurator package's example: adds this machine's name as a DNS name to every
    /// additional certificate before they are made, and logs their names afterwards.
    /// </summary>
    public class MachineNameConfigurator : ICertificateConfigurator
    {
        public void PreExecution(ILogger logger, CertificateConfiguration configuration)
        {
            foreach (var certificate in configuration.AdditionalCertificates)
            {
                certificate.SubjectAlternativeNames.Add(new SubjectAlternativeName { Token = "dns", Value = Environment.MachineName });
                logger.LogInformation($"Added DNS name {Environment.MachineName} to \"{certificate.Name}\"");
            }
        }

        public void PostExecution(ILogger logger, CertificateConfiguration configuration)
        {
            logger.LogInformation("Configured certificates: " + string.Join(", ", configuration.AdditionalCertificates.Select(c => c.Name)));
        }
    }
}
