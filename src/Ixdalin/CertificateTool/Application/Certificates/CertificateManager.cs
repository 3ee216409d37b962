/*
 * Runs certificate generation from a JSON configuration. LoadConfiguration must run first: it
 * fills Configuration and loads an optional configurator plug-in, either the named DLL or one
 * beside the JSON file. ApplyConfiguration then resets Certificates and, if given an override,
 * merges it, for example one read by LoadOverrideFromFileSystem. It runs the plug-in's pre step,
 * gets the root CA, issues each additional certificate under it through CertificateService, and
 * runs the post step. Results are collected in Certificates by name, with the root under "RootCA".
 */
using Ixdalin.CertificateTool.Application.DllHelper;
using Ixdalin.CertificateTool.NuGet;
using Ixdalin.CertificateTool.NuGet.Configuration;
using Ixdalin.CertificateTool.NuGet.Utility;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Ixdalin.CertificateTool.Application.Certificates
{
    [SupportedOSPlatform("windows")]
    public class CertificateManager
    {
        private ConfiguratorLoader _configuratorLoader;
        /// <summary>
        /// Only LoadConfiguration sets this, and it stays null when no DLL is named or found, which
        /// turns the pre and post steps into no-ops.
        /// </summary>
        private ICertificateConfigurator _certificateConfigurator;
        private readonly ILogger<CertificateManager> _logger;
        private readonly CertificateService _certificateService;
        /// <summary>
        /// ApplyConfiguration dereferences this without a null check, so it must be loaded first.
        /// </summary>
        public CertificateConfiguration Configuration { get; set; }
        public CertificateConfigurationOverride CertConfigOverride { get; set; }
        /// <summary>
        /// Keyed by certificate name; Dictionary.Add throws on a duplicate, so an additional
        /// certificate named "RootCA", or two with one name, stops a run part-way.
        /// </summary>
        public Dictionary<string, X509Certificate2> Certificates { get; set; }

        public CertificateManager(ILogger<CertificateManager> logger, ConfiguratorLoader configuratorLoader,
                                  CertificateService certificateService)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(ILogger));
            _configuratorLoader = configuratorLoader ?? throw new ArgumentNullException(nameof(ConfiguratorLoader));
            _certificateService = certificateService ?? throw new ArgumentNullException(nameof(CertificateService));
        }

        private void CleanUp()
        {
            // A new dictionary on each run keeps a second ApplyConfiguration from colliding with
            // keys from the first.
            Certificates = new Dictionary<string, X509Certificate2>();
        }

        public void ApplyConfiguration(CertificateConfigurationOverride certConfigOverride = null)
        {
            // Make sure we have a clean state so we don't have some memory issues
            CleanUp();

            // The override is merged into Configuration in place, so the loaded configuration
            // keeps the merged values after the run.
            if (certConfigOverride != null)
            {
                CertConfigOverride = certConfigOverride;
                OverrideConfiguration();
            }

            _logger.LogInformation("Generating Certificates");
            ConfiguratorPreExecution();

            // The root must exist before the loop below, because every additional certificate is
            // issued from it.
            var rootCA = CreateOrReadRootCa();
            CreateOrUpdateAdditionalCertificates(rootCA);

            ConfiguratorPostExecution();
        }

        private X509Certificate2 CreateOrReadRootCa()
        {
            X509Certificate2 rootCA;

            // Check if a custom root ca is given
            if (!string.IsNullOrEmpty(Configuration.RootCA.CustomRootCaFilePath))
            {
                rootCA = _certificateService.LoadUserCertificate(Configuration.RootCA);
                _logger.LogInformation("Using user provided certificate.");
            }
            else
            {
                rootCA = _certificateService.HandleRootCA(Configuration.RootCA);
                _logger.LogInformation("Using self signed certificate.");
            }

            Certificates.Add("RootCA", rootCA);

            return rootCA;
        }

        private void CreateOrUpdateAdditionalCertificates(X509Certificate2 cert)
        {
            // Certificates are handled in configuration order, all from the same root; an
            // exception from one stops the rest.
            foreach (var item in Configuration.AdditionalCertificates)
            {
                _logger.LogInformation($"Handeling certificate \"{item.Name}\"");
                var newCert = _certificateService.HandleAdditionalCertificate(cert, item);
                Certificates.Add(item.Name, newCert);
            }
        }

        /// <summary>
        /// Plug-in errors in the pre and post steps are logged by message only and do not stop the
        /// run, unlike errors in certificate creation.
        /// </summary>
        private void ConfiguratorPreExecution()
        {
            if (_certificateConfigurator != null)
            {
                try
                {
                    _logger.LogInformation("--------------------------------------------------");
                    _logger.LogInformation("Executing custom configurator pre execution setp:");

                    _certificateConfigurator.PreExecution(_logger, Configuration);

                    _logger.LogInformation("End executing custom configurator pre execution setp.");
                    _logger.LogInformation("--------------------------------------------------");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.Message);
                }
            }
        }

        private void ConfiguratorPostExecution()
        {
            if (_certificateConfigurator != null)
            {
                try
                {
                    _logger.LogInformation("--------------------------------------------------");
                    _logger.LogInformation("Executing custom configurator post execution setp:");

                    _certificateConfigurator.PostExecution(_logger, Configuration);

                    _logger.LogInformation("End executing custom configurator post execution setp.");
                    _logger.LogInformation("--------------------------------------------------");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.Message);
                }
            }
        }

        public void LoadConfiguration(string fileLocation)
        {
            // Surrounding single quotes, as in 'certs.json' passed from a shell, are trimmed
            // before the file is read.
            fileLocation = fileLocation.Trim('\'');

            var certConfigContent = File.ReadAllText(fileLocation);
            Configuration = JsonSerializer.Deserialize<CertificateConfiguration>(certConfigContent);
            Configuration.UpdateToken();
            // Clearing the plug-in first keeps one loaded for an earlier file from running with
            // this configuration.
            _certificateConfigurator = null;

            if (string.IsNullOrEmpty(Configuration.CustomConfiguratorDllName))
            {
                // Without a named DLL, one with the same base name beside the JSON file is used,
                // e.g. certs.json gives certs.dll.
                var answer = SearchDefaultConfigurator(fileLocation);
                if (answer != null)
                    Configuration.CustomConfiguratorDllName = answer;
                else
                    _logger.LogInformation("No configurator dll found.");
            }

            if (!string.IsNullOrEmpty(Configuration.CustomConfiguratorDllName))
            {
                _logger.LogInformation($"Using configurator dll: {Configuration.CustomConfiguratorDllName}");
                _certificateConfigurator = _configuratorLoader.LoadAssembly(Configuration.CustomConfiguratorDllName);
            }
        }

        public string SearchDefaultConfigurator(string fileLocation)
        {
            // Only the file name's extension is replaced; a name without one gets ".dll" appended.
            string newDllPath = Path.ChangeExtension(fileLocation, ".dll");

            if (File.Exists(newDllPath))
                return newDllPath;

            return null;
        }

        /// <summary>
        /// Root path and password are replaced only when the override gives a non-null value, and
        /// override exports are appended. SANs are added only when not ignored and only if their
        /// value is not yet present. For each additional certificate, DeleteOld and AllwaysRecreate
        /// take the override's value when it is set.
        /// </summary>
        private void OverrideConfiguration()
        {
            Configuration.RootCA.CustomRootCaFilePath = CertConfigOverride.RootCA?.CustomRootCaFilePath ?? Configuration.RootCA.CustomRootCaFilePath;
            Configuration.RootCA.CustomRootCaPassword = CertConfigOverride.RootCA?.CustomRootCaPassword ?? Configuration.RootCA.CustomRootCaPassword;

            if (CertConfigOverride.RootCA?.Exports != null)
                Configuration.RootCA.Exports.AddRange(CertConfigOverride.RootCA.Exports);

            Func<bool, bool> ShouldAddSans = (IgnoreSAN) => !IgnoreSAN;

            if (ShouldAddSans(Configuration.RootCA.IgnoreSubjectAlternativeNames))
            {
                Configuration.RootCA.SubjectAlternativeNames.AddRange(GetUniqueSans(Configuration.RootCA.SubjectAlternativeNames, CertConfigOverride.RootCA?.SubjectAlternativeNames));
            }

            Configuration.AdditionalCertificates.ForEach(additionalCertificate =>
            {
                additionalCertificate.DeleteOld = (CertConfigOverride.AdditionalCertificate?.DeleteOld ?? additionalCertificate.DeleteOld);
                additionalCertificate.AllwaysRecreate = (CertConfigOverride.AdditionalCertificate?.AllwaysRecreate ?? additionalCertificate.AllwaysRecreate);

                if (ShouldAddSans(additionalCertificate.IgnoreSubjectAlternativeNames))
                {
                    additionalCertificate.SubjectAlternativeNames.AddRange(GetUniqueSans(additionalCertificate.SubjectAlternativeNames, CertConfigOverride.AdditionalCertificate?.SubjectAlternativeNames));
                }
            });
        }

        public CertificateConfigurationOverride LoadOverrideFromFileSystem()
        {
            var userConfigFilePath = string.Empty;
            _logger.LogDebug("Try loading user configuration.");

            try
            {
                // The install directory comes from the first registry value, with the second as
                // fallback. If both are missing, Path.Combine throws; that error is logged and
                // rethrown.
                var installDir = (string)Registry.GetValue(BisAmsConstants.BisInstallDir.Item1, BisAmsConstants.BisInstallDir.Item2, null);

                if (installDir == null)
                    installDir = (string)Registry.GetValue(BisAmsConstants.AmsInstallDir.Item1, BisAmsConstants.AmsInstallDir.Item2, null);

                userConfigFilePath = Path.Combine(installDir, @"Certificates\UserConfig\userConfig.json");
                // A missing override file is normal and returns null, so callers must accept a
                // null override.
                if (!File.Exists(userConfigFilePath))
                {
                    _logger.LogDebug("No user configuration file found in " + userConfigFilePath);
                    return null;
                }

                var userConfigContent = File.ReadAllText(userConfigFilePath);
                var userConfigAsObject = System.Text.Json.JsonSerializer.Deserialize<CertificateConfigurationOverride>(userConfigContent);
                return userConfigAsObject;
            }
            catch (Exception ex)
            {
                _logger.LogError("Could not load configuration override from path: " + userConfigFilePath);
                _logger.LogError(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns the override SANs whose Value, compared as an exact string, matches none in
        /// original; a null or empty override gives an empty list. Duplicates inside overrideSans
        /// all pass: two entries "host1", against an original without it, are both returned.
        /// </summary>
        private List<SubjectAlternativeName> GetUniqueSans(List<SubjectAlternativeName> original, List<SubjectAlternativeName> overrideSans)
        {
            var uniqueSan = new List<SubjectAlternativeName>();
            if (overrideSans?.Count > 0)
            {
                foreach (var sanOverride in overrideSans)
                {
                    var isUnique = true;
                    foreach (var existingSan in original)
                    {
                        if (sanOverride.Value == existingSan.Value)
                            isUnique = false;
                    }
                    if (isUnique)
                        uniqueSan.Add(sanOverride);
                }
            }
            return uniqueSan;
        }
    }
}
