using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Ixdalin.CertificateTool.NuGet.Configuration
{
    [JsonConverter(typeof(JsonStringEnumConverter<ExportType>))]
    public enum ExportType
    {
        /// <summary>The public certificate, DER encoded.</summary>
        Cer,
        /// <summary>The certificate with its private key, protected by Password.</summary>
        Pfx,
        /// <summary>The thumbprint, written into an existing JSON file at JsonChildNames.</summary>
        Json
    }

    public class ExportConfiguration
    {
        public ExportType Type { get; set; }
        public string Path { get; set; }
        public string Password { get; set; }
        public List<string> JsonChildNames { get; set; } = new();
    }
}
