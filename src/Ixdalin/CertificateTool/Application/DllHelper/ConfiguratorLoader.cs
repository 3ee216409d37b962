/*
 * Loads a configurator assembly into the default load context and creates an instance of the first
 * type that implements ICertificateConfigurator. A relative name is tried against the working
 * directory first, then the application base directory, then a Certificates\Config folder under a
 * directory read from the registry. A rooted name is loaded directly. An empty name, or any
 * failure to load or instantiate, gives a null result.
 */
using Ixdalin.CertificateTool.NuGet;
using Ixdalin.CertificateTool.NuGet.Utility;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace Ixdalin.CertificateTool.Application.DllHelper
{
    /// <summary>
    /// Helper class to load Dll and fetch Configurator.
    /// </summary>
    public class ConfiguratorLoader
    {
        #region [ Fields ]

        /// <summary>
        /// Holds the assembly loaded by the current call; each successful load overwrites it, and
        /// within this class only the type scan of the same call reads it.
        /// </summary>
        private Assembly _assembly;
        private readonly ILogger<ConfiguratorLoader> _logger;

        #endregion

        #region [ Constructor ]


        /// <summary>
        /// Constructor which take arguement and validate it.
        /// </summary>
        /// <param name="logger"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public ConfiguratorLoader(ILogger<ConfiguratorLoader> logger)
        {
            _logger = logger ?? throw new ArgumentNullException("ILogger");
        }

        #endregion

        #region [ Public Methods ]

        /// <summary>
        /// Load Dll and fetch configurator in it.
        /// </summary>
        /// <param name="dllName"></param>
        /// <returns></returns>
        public ICertificateConfigurator LoadAssembly(string dllName)
        {
            // An empty name means no custom configurator is wanted; a null name throws here,
            // outside the try, instead of returning null.
            if (dllName.Length == 0)
            {
                _logger.LogInformation("No custom configurator defined.");
                return null;
            }
            try
            {
                var ConfigPath = dllName;
                bool status = false;

                // Each fallback runs only if the previous load failed, as tracked by status;
                // ConfigPath keeps the last path tried so the warning names it.
                if (!Path.IsPathRooted(dllName))
                {
                    // First try to load dll from current directory
                    try
                    {
                        ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), dllName);
                        _assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(ConfigPath);
                        status = true;
                    }
                    catch (Exception)
                    {
                        _logger.LogWarning("Could not load from path: " + ConfigPath);

                    }
                    // Second try to load dll from current executable directory
                    if (!status)
                    {
                        try
                        {
                            ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dllName);
                            _assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(ConfigPath);
                            status = true;
                        }
                        catch (Exception)
                        {
                            _logger.LogWarning("Could not load from path: " + ConfigPath);
                        }
                    }
                    // Third try to load dll from BIS install dir registry key
                    if (!status)
                    {
                        try
                        {
                            string fullPath = (string)Registry.GetValue(BisAmsConstants.BisInstallDir.Item1, BisAmsConstants.BisInstallDir.Item2, null);
                            // The registry value is concatenated directly, so it must end with a
                            // separator, and only the file name of dllName is kept: "sub\My.dll"
                            // resolves to the registry value plus "Certificates\Config\My.dll".
                            ConfigPath = Path.Combine(fullPath + "Certificates\\Config\\", Path.GetFileName(dllName));
                            _assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(ConfigPath);
                            status = true;
                        }
                        catch (Exception)
                        {
                            _logger.LogWarning("Could not load from path: " + ConfigPath);
                            // Rethrowing passes the last failure to the outer catch, which logs it
                            // as an error and returns null.
                            throw;
                        }
                    }
                }
                else
                {
                    _assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(ConfigPath);
                    status = true;
                }

                if (status)
                    _logger.LogDebug("Loaded");

                // If GetTypes throws, the exception also lands in the outer catch. The first
                // matching type in GetTypes order wins, and null is returned if no type matches.
                foreach (Type type in _assembly.GetTypes())
                {
                    _logger.LogDebug("Checking types");
                    if (type.GetInterfaces().Contains(typeof(ICertificateConfigurator)))
                    {
                        _logger.LogDebug("Using configurator: " + type.FullName);
                        // The type needs a public parameterless constructor; otherwise the
                        // exception is caught below and null is returned.
                        return (ICertificateConfigurator)Activator.CreateInstance(type);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Could not load dll: " + ex.Message);
            }
            return null;
        }

        #endregion
    }
}
