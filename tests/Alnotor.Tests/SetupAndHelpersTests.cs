/*
 * Checks that the x64 register helper exits with code zero for an install request.
 */
using Xunit;

namespace Alnotor.Tests
{
    public class SetupAndHelpersTests
    {
        [Fact]
        public void RegisterEndsQuietly()
        {
            Assert.Equal(0, Platform.Run("SetupProject.Register.x64.exe", "-install /tmp/some.dll"));
        }
    }
}
