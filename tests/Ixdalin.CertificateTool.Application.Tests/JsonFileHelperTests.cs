/*
 * Checks JsonFileHelper.ReplaceJson on a small document. The child names are followed as a path
 * from the root, only the addressed value changes, and a missing name fails with
 * RuntimeBinderException, the error of a dynamic member lookup.
 */
using Ixdalin.CertificateTool.Application.Helper;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Xunit;

namespace Ixdalin.CertificateTool.Application.Tests
{
    public class JsonFileHelperTests
    {
        private const string Json = """{ "Other": 1, "Tls": { "Port": 443, "Thumbprint": "old" } }""";

        [Fact]
        public void ReplaceJson_ReplacesNestedValue()
        {
            var result = JObject.Parse(JsonFileHelper.ReplaceJson(Json, new List<string> { "Tls", "Thumbprint" }, "ABC"));

            Assert.Equal("ABC", (string)result["Tls"]["Thumbprint"]);
            // The sibling value is kept.
            Assert.Equal(443, (int)result["Tls"]["Port"]);
        }

        [Fact]
        public void ReplaceJson_MissingPathThrows()
        {
            Assert.Throws<RuntimeBinderException>(() => JsonFileHelper.ReplaceJson(Json, new List<string> { "Tls", "Missing" }, "ABC"));
        }
    }
}
