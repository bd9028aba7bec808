using System.Linq;
using Xunit;

namespace Jalvaro.Tests
{
    public class CommandLineTests
    {
        // C9: switches with and without a value, and the file arguments between them, an empty
        // one included.
        [Fact]
        public void ReadsSwitchesAndFileArguments()
        {
            string[] args = { "/console", "first.txt", "-level:Debug", "", "second.txt" };
            string value = null;
            Assert.True(CommandLine.Find(args, "Console"));
            Assert.False(CommandLine.Find(args, "quiet"));
            Assert.True(CommandLine.Get(args, "level", ref value));
            Assert.Equal("Debug", value);
            Assert.True(CommandLine.GetFile(args, 2, ref value));
            Assert.Equal("second.txt", value);
            Assert.False(CommandLine.GetFile(args, 3, ref value));
        }

        // The process's own file arguments start after its program path, whatever that path looks
        // like (under Mono it begins with '/').
        [Fact]
        public void ReadsTheFirstFileArgumentOfTheProcess()
        {
            string first = System.Environment.GetCommandLineArgs().Skip(1).First(a => a == "" || (a[0] != '/' && a[0] != '-'));
            string value = null;
            Assert.True(CommandLine.GetFile(0, ref value));
            Assert.Equal(first, value);
        }
    }
}
