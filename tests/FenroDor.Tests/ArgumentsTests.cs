/*
 * Runs the program's argument handling through ProgramRun.Run and checks its exit code and printed
 * text. /h must print the usage lines and return 0. Each refused argument combination must print
 * its message and return 1. In both cases "Collecting" must never appear, so no collection has
 * started.
 */
using Xunit;

namespace FenroDor.Tests
{
    public class ArgumentsTests
    {
        [Fact]
        public void Help_PrintsSwitchesAndEnds()
        {
            string output;
            Assert.Equal(0, ProgramRun.Run(out output, null, null, "/h"));
            Assert.Contains("FenroDor [/outdir:output_directory]", output);
            Assert.Contains("/sqlinst:sql_instance", output);
            // Absence of "Collecting" shows help ends the run before any collection begins.
            Assert.DoesNotContain("Collecting", output);
        }

        /// <summary>
        /// The message comes first and params gathers the rest as arguments. The first row shows an
        /// unknown switch is refused even beside /h. The last credential rows show /username or
        /// /password without /upload is refused for the missing URL.
        /// </summary>
        [Theory]
        [InlineData("Unknown argument: /bogus", "/h", "/bogus")]
        [InlineData("The specified output directory does not exist.", "/outdir:/no/such/folder")]
        [InlineData("Output directory not specified!", "/outdir:")]
        [InlineData("FTP URL not specified!", "/upload:")]
        [InlineData("Full credentials not specified!", "/upload:ftp://localhost/", "/username")]
        [InlineData("Full credentials not specified!", "/upload:ftp://localhost/", "/password:p")]
        [InlineData("Full credentials not specified!", "/upload:ftp://localhost/", "/username:u")]
        [InlineData("FTP URL not specified!", "/username:u", "/password:p")]
        [InlineData("SQL instance not specified!", "/sqlinst:")]
        public void RefusedArguments_EndWithMessageAndExitCode1(string message, params string[] args)
        {
            string output;
            Assert.Equal(1, ProgramRun.Run(out output, null, null, args));
            Assert.Contains(message, output);
            Assert.DoesNotContain("Collecting", output);
        }
    }
}
