/*
 * Console entry point. It takes the configuration file path as its only used argument and builds
 * the services by hand with console loggers. It loads the configuration, then applies it merged
 * with the override that CertificateManager finds on the file system, and logs each resulting
 * certificate's key and thumbprint. It exits with 0 on success and with 1 when the argument is
 * missing or any step throws.
 */
using Ixdalin.CertificateTool.Application.Certificates;
using Ixdalin.CertificateTool.Application.DllHelper;
using Microsoft.Extensions.Logging;
using System;
using System.Runtime.Versioning;

namespace Ixdalin.CertificateTool.Application
{
    [SupportedOSPlatform("windows")]
    public static class Program
    {
        public static int Main(string[] args)
        {
            using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
            var logger = loggerFactory.CreateLogger(typeof(Program));

            // Checked before any service is built, so a bare call only prints usage.
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: Ixdalin.CertificateTool.Application <configuration file>");
                return 1;
            }

            try
            {
                var certificateManager = new CertificateManager(loggerFactory.CreateLogger<CertificateManager>(),
                    new ConfiguratorLoader(loggerFactory.CreateLogger<ConfiguratorLoader>()),
                    new CertificateService(loggerFactory.CreateLogger<CertificateService>(),
                        new CertificateHelper(loggerFactory.CreateLogger<CertificateHelper>())));

                certificateManager.LoadConfiguration(args[0]);
                // LoadConfiguration must come first: the override is merged into the configuration
                // it loaded.
                certificateManager.ApplyConfiguration(certificateManager.LoadOverrideFromFileSystem());

                foreach (var certificate in certificateManager.Certificates)
                    logger.LogInformation($"{certificate.Key}: {certificate.Value.Thumbprint}");

                return 0;
            }
            catch (Exception ex)
            {
                // Every failure, from parsing to store access, ends here, so the exit code is the
                // only signal to a calling script.
                logger.LogError(ex, "Certificate configuration failed.");
                return 1;
            }
        }
    }
}
