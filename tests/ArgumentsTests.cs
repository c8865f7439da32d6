/*
 * Tests the command-line parser: names match in any case and with one or two dashes, a name with
 * no value reads as "true", and one pair of surrounding quotes is stripped.
 */
using Xunit;

namespace AutoDriveSort.Tests
{
    public class ArgumentsTests
    {
        [Fact]
        public void ParsesNamesAndValues()
        {
            // A repeated -dir keeps its first value, a trailing colon gives an empty value, and
            // words that follow no name are not keys.
            var arguments = new Arguments(new[] { "stray", "--DIR", "\"C:\\Saves\"", "-flag", "-dir", "other", "--x:", "-drive", "C:", "-last" });

            Assert.Equal("C:\\Saves", arguments["dir"]);
            Assert.Equal("C:\\Saves", arguments["Dir"]);
            Assert.Equal("true", arguments["flag"]);
            Assert.Equal("", arguments["x"]);
            Assert.Equal("C:", arguments["drive"]);
            Assert.Equal("true", arguments["last"]);
            Assert.Null(arguments["stray"]);
            Assert.Null(arguments["other"]);
        }

        [Fact]
        public void RemovesOnePairOfQuotes()
        {
            Assert.Equal("abc", new Arguments(new[] { "-a", "'abc'" })["a"]);
            Assert.Equal("\"abc\"", new Arguments(new[] { "-a", "\"\"abc\"\"" })["a"]);
        }
    }
}
