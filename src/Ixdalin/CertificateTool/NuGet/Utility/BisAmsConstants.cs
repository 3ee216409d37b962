using System;

namespace Ixdalin.CertificateTool.NuGet.Utility
{
    /// <summary>
    /// Registry key and value name of the install directories, as Registry.GetValue takes them.
    /// </summary>
    public static class BisAmsConstants
    {
        public static readonly Tuple<string, string> BisInstallDir = Tuple.Create(@"HKEY_LOCAL_MACHINE\SOFTWARE\Ixdalin\BIS", "InstallDir");
        public static readonly Tuple<string, string> AmsInstallDir = Tuple.Create(@"HKEY_LOCAL_MACHINE\SOFTWARE\Ixdalin\AMS", "InstallDir");
    }
}
