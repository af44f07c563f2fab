using System.IO;
using Alnotor.Core.Helpers;
using Xunit;

namespace Alnotor.Tests
{
    public class SetupAndHelpersTests
    {
        [Theory]
        [InlineData("-install /tmp/some.dll")]
        [InlineData("-uninstall /tmp/some.dll")]
        [InlineData("")]
        public void RegisterEndsQuietlyWhateverTheArguments(string args)
        {
            Assert.Equal(0, Platform.Run("SetupProject.Register.x64.exe", args));
        }

        [Fact]
        public void GrantAccessOnMissingPathIsFalse()
        {
            Assert.False(IOHelper.GrantAccess(Path.Combine(Path.GetTempPath(), "no-such-" + Path.GetRandomFileName())));
        }
    }
}
