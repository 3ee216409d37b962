namespace Ixdalin.CertificateTool.NuGet.Configuration
{
    public class SubjectAlternativeName
    {
        /// <summary>dns, ip, uri or url.</summary>
        public string Token { get; set; }
        public string Value { get; set; }
    }
}
