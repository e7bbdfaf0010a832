/*
 * xUnit tests for the command line. Two of them call Program.Main with a console stream swapped
 * for a StringWriter and check its return code and output: --help and a stray argument. A theory
 * runs a table of argument lists through InstallerCommandLineOptions.Parse. Each row is compared
 * either with a one-line dump of every parsed field or with the ArgumentException message.
 */
using System;
using System.IO;
using Xunit;

// The tests swap the console and share the machine's registry and service stand-in.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalvoTia.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void HelpPrintsTheUsageAndReturnsZero()
        {
            StringWriter output = new StringWriter();
            TextWriter previous = Console.Out;
            // The real writer is restored in finally, so a failing assert does not leave later
            // tests writing into this StringWriter.
            Console.SetOut(output);
            try
            {
                Assert.Equal(0, Program.Main(new[] { "--help" }));
            }
            finally
            {
                Console.SetOut(previous);
            }
            Assert.Contains("GalvoTia.exe [--silent] [options]", output.ToString());
        }

        [Fact]
        public void RejectedArgumentReturnsTwoWithItsMessage()
        {
            StringWriter error = new StringWriter();
            TextWriter previous = Console.Error;
            Console.SetError(error);
            try
            {
                // Parse rejects "stray" before the elevation check, so Main returns 2 without
                // starting another process.
                Assert.Equal(2, Program.Main(new[] { "--silent", "stray" }));
            }
            finally
            {
                Console.SetError(previous);
            }
            Assert.Contains("Unexpected argument: stray", error.ToString());
        }

        /// <summary>
        /// The rows cover these rules. Slash and single-dash forms such as /S, -continue, /? and
        /// /email are accepted. A value may follow = or come as the next argument. Only the first =
        /// splits, so C:\a=b survives. A following option is not taken as a value. --datapath sets
        /// the path. Boolean values ignore case. Unknown options and stray words are rejected. When
        /// an option is repeated, the later one wins.
        /// </summary>
        [Theory]
        [InlineData("silent=True continue=True help=True client=False tech=False path= account= group= password=", "/S", "-continue", "/?", "--no-start-client", "--disable-command-center")]
        [InlineData("silent=False continue=False help=False client=True tech=True path=C:\\a=b account=x@y.z group= password=", "--path=C:\\a=b", "/email=x@y.z")]
        [InlineData("Missing value for --group.", "--group", "-x")]
        [InlineData("silent=True continue=False help=False client=False tech=True path= account= group= password=", "--start-client", "false", "--silent")]
        [InlineData("silent=False continue=False help=False client=True tech=True path=/opt/sytanex account= group= password=", "--datapath", "/opt/sytanex")]
        [InlineData("Unexpected argument: stray", "--silent", "stray")]
        [InlineData("Unknown option: --colour", "--colour=red")]
        [InlineData("--start-client must be true or false.", "--start-client=maybe")]
        [InlineData("silent=False continue=False help=False client=True tech=True path= account= group=b password=", "--no-start-client", "--start-client=TRUE", "--disable-command-center", "--enable-command-center", "--group", "a", "--group-name=b")]
        public void ParseFollowsItsRules(string expected, params string[] args)
        {
            string outcome;
            try
            {
                InstallerCommandLineOptions options = InstallerCommandLineOptions.Parse(args);
                // All fields are joined into one string so a single expected value covers the
                // whole parse; booleans print as True or False.
                outcome = "silent=" + options.Silent + " continue=" + options.ContinueInstall + " help=" + options.ShowHelp
                    + " client=" + options.LaunchClient + " tech=" + options.EnableTechnicianEndpoint + " path=" + options.InstallPath
                    + " account=" + options.AccountEmail + " group=" + options.GroupName + " password=" + options.StaticPassword;
            }
            catch (ArgumentException error)
            {
                // A rejected list is compared by its message, so the wording of each
                // ArgumentException is part of what these rows pin down.
                outcome = error.Message;
            }
            Assert.Equal(expected, outcome);
        }
    }
}
