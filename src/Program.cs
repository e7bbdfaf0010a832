/*
 * Entry point of the installer. It parses the arguments and answers --help or a rejected argument
 * with the usage text. Without administrator rights it starts itself again elevated. Otherwise it
 * copies the parsed values into InstallerOptions and runs InstallerEngine.Install, either through
 * InstallerForm or straight on the console when --silent is given. It returns 0 for success or
 * help, 2 for a rejected command line, 1 for a failed install, and the elevated run's own code
 * when it relaunches.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace GalvoTia
{
    internal static class Program
    {
        /// <summary>
        /// The STA apartment matters because the window and the engine's shell COM objects both run
        /// on this thread.
        /// </summary>
        [STAThread]
        internal static int Main(string[] args)
        {
            InstallerCommandLineOptions parsed;
            try
            {
                parsed = InstallerCommandLineOptions.Parse(args);
            }
            catch (ArgumentException error)
            {
                Console.Error.WriteLine(error.Message);
                InstallerCommandLineOptions.PrintUsage();
                // Code 2 keeps a bad command line apart from a failed install, which returns 1.
                return 2;
            }
            if (parsed.ShowHelp)
            {
                InstallerCommandLineOptions.PrintUsage();
                return 0;
            }
            // Services, firewall rules and HKLM need an administrator, so the installer starts
            // itself again elevated with the same arguments and hands on that run's exit code.
            if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            {
                string arguments = "";
                // Each argument is quoted again so the elevated run receives the same array, e.g.
                // C:\a b\ becomes "C:\a b\\".
                foreach (string argument in args) arguments += " " + QuoteArgument(argument);
                // UseShellExecute with the "runas" verb is what asks Windows for elevation; this
                // process then only waits and passes on the child's exit code.
                ProcessStartInfo start = new ProcessStartInfo(Application.ExecutablePath, arguments.TrimStart()) { UseShellExecute = true, Verb = "runas" };
                using (Process elevated = Process.Start(start))
                {
                    elevated.WaitForExit();
                    return elevated.ExitCode;
                }
            }

            InstallerOptions options = new InstallerOptions();
            options.LaunchClient = parsed.LaunchClient;
            options.EnableTechnicianEndpoint = parsed.EnableTechnicianEndpoint;
            options.AccountEmail = parsed.AccountEmail;
            options.GroupName = parsed.GroupName;
            options.StaticPassword = parsed.StaticPassword;
            // The parser leaves InstallPath empty when no path was given, and an empty path falls
            // back to the Sytanex folder under Program Files.
            string destination = parsed.InstallPath.Length > 0 ? parsed.InstallPath : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Sytanex");

            if (!parsed.Silent)
            {
                Application.EnableVisualStyles();
                // ContinueInstall makes the window start the install as soon as it is shown,
                // without a click on Install.
                using (InstallerForm form = new InstallerForm(destination, options, parsed.ContinueInstall))
                {
                    Application.Run(form);
                    return form.ExitCode;
                }
            }
            try
            {
                // In silent mode, status lines go to standard output and progress values are
                // dropped; any exception becomes exit code 1 with its message on standard error.
                InstallerEngine.Install(destination, options, delegate(string message) { Console.WriteLine(message); }, delegate { });
                return 0;
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error.Message);
                return 1;
            }
        }

        /// <summary>
        /// Quotes one argument as Windows splits a command line: quotes are escaped, and the
        /// backslashes before a quote or the closing quote are doubled.
        /// </summary>
        private static string QuoteArgument(string argument)
        {
            // Any run of backslashes before a quote is doubled and the quote is escaped. For
            // example, a\" becomes a\\\", which the elevated run splits back into a\".
            string escaped = Regex.Replace(argument, "(\\\\*)\"", "$1$1\\\"");
            // Trailing backslashes are doubled so they cannot escape the closing quote: dir\
            // becomes "dir\\".
            return "\"" + Regex.Replace(escaped, "(\\\\+)$", "$1$1") + "\"";
        }
    }
}
