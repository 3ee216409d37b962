/*
 * Main must return exit code 1 when it gets no configuration file argument.
 */
using Xunit;

namespace Ixdalin.CertificateTool.Application.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void Main_WithoutArgument_ExitsWithOne()
        {
            Assert.Equal(1, Program.Main(new string[0]));
        }
    }
}
