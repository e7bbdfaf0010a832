/*
 * Turns installer command-line arguments into flags and strings, and prints the matching usage
 * text. Parse walks the arguments once, left to right. Bare switches set a flag. Any other
 * argument must start with '-' or '/' and is split into a key and a value, either at '=' or by
 * taking the next argument. A later argument overwrites an earlier one for the same field, and any
 * unrecognised input throws ArgumentException instead of being ignored.
 */
using System;

namespace GalvoTia
{
    /// <summary>
    /// Fields keep their initializer values when no option sets them, so by default the client
    /// launches, the technician endpoint is enabled and the strings are empty.
    /// </summary>
    internal sealed class InstallerCommandLineOptions
    {
        internal bool Silent;
        internal bool ContinueInstall;
        internal bool ShowHelp;
        internal bool LaunchClient = true;
        internal bool EnableTechnicianEndpoint = true;
        internal string InstallPath = "";
        internal string AccountEmail = "";
        internal string GroupName = "";
        internal string StaticPassword = "";

        internal static InstallerCommandLineOptions Parse(string[] args)
        {
            InstallerCommandLineOptions options = new InstallerCommandLineOptions();
            // A null array parses as no arguments, giving all defaults.
            string[] values = args ?? new string[0];

            for (int index = 0; index < values.Length; index++)
            {
                // Null and whitespace-only entries are skipped, and trimming lets ' --silent '
                // still match a switch.
                string raw = (values[index] ?? "").Trim();
                if (raw.Length == 0)
                    continue;

                string lower = raw.ToLowerInvariant();
                // Bare switches are matched before key/value parsing so they never consume the
                // following argument as a value, apart from --start-client's true or false.
                if (lower == "--silent" || lower == "/silent" || lower == "--quiet" || lower == "/quiet" || lower == "/s")
                {
                    options.Silent = true;
                    continue;
                }
                if (lower == "--continue" || lower == "-continue" || lower == "/continue")
                {
                    options.ContinueInstall = true;
                    continue;
                }
                if (lower == "--help" || lower == "-h" || lower == "/?" || lower == "/help")
                {
                    options.ShowHelp = true;
                    continue;
                }
                if (lower == "--no-start-client")
                {
                    options.LaunchClient = false;
                    continue;
                }
                if (lower == "--start-client")
                {
                    options.LaunchClient = true;
                    // The documented form "--start-client true|false" gives the value as the next
                    // argument, which is consumed only when it is one of the two.
                    bool launchValue;
                    if (index + 1 < values.Length && bool.TryParse((values[index + 1] ?? "").Trim(), out launchValue))
                    {
                        options.LaunchClient = launchValue;
                        index++;
                    }
                    continue;
                }
                if (lower == "--enable-command-center")
                {
                    options.EnableTechnicianEndpoint = true;
                    continue;
                }
                if (lower == "--disable-command-center")
                {
                    options.EnableTechnicianEndpoint = false;
                    continue;
                }
                // A bare word reaching here is neither a switch nor a consumed value, so an input
                // such as 'foo' throws.
                if (raw[0] != '-' && raw[0] != '/')
                    throw new ArgumentException("Unexpected argument: " + raw);

                // TrimStart removes any run of mixed leading dashes and slashes, so '--path',
                // '/path' and '-/path' all give key 'path'. The split uses the first '=', so
                // '--devicepassword=a=b' gives value 'a=b'.
                string trimmed = raw.TrimStart('-', '/');
                int equalsIndex = trimmed.IndexOf('=');
                string key;
                string value;
                if (equalsIndex >= 0)
                {
                    key = trimmed.Substring(0, equalsIndex);
                    value = trimmed.Substring(equalsIndex + 1);
                }
                else
                {
                    // A next argument starting with '-' is not taken as a value, so a value that
                    // begins with a dash needs the '=' form. A next argument starting with '/' is
                    // still consumed.
                    if (index + 1 >= values.Length || (values[index + 1] ?? "").StartsWith("-"))
                        throw new ArgumentException("Missing value for --" + trimmed + ".");
                    key = trimmed;
                    // The pre-increment consumes the value so the loop does not parse it again as
                    // an option.
                    value = values[++index] ?? "";
                }

                // Keys are matched without regard to case, while the value keeps its original case
                // and is not trimmed when it comes from the next argument.
                switch (key.ToLowerInvariant())
                {
                    case "datapath":
                    case "data-path":
                    case "installpath":
                    case "install-dir":
                    case "install-path":
                    case "path":
                        options.InstallPath = value;
                        break;
                    case "accountemail":
                    case "account":
                    case "account-email":
                    case "email":
                        options.AccountEmail = value;
                        break;
                    case "groupname":
                    case "group":
                    case "group-name":
                        options.GroupName = value;
                        break;
                    case "devicepassword":
                    case "staticpassword":
                    case "device-password":
                    case "static-password":
                        options.StaticPassword = value;
                        break;
                    // Reached through '--start-client=value' or spellings such as '-start-client'
                    // or '/start-client' followed by a value, because the exact '--start-client'
                    // is handled earlier. Here a non-boolean value throws.
                    case "start-client":
                        bool launch;
                        if (!bool.TryParse(value, out launch))
                            throw new ArgumentException("--start-client must be true or false.");
                        options.LaunchClient = launch;
                        break;
                    default:
                        // The message always shows '--' whatever prefix was typed, so '/foo' is
                        // reported as '--foo'.
                        throw new ArgumentException("Unknown option: --" + key);
                }
            }

            return options;
        }

        /// <summary>
        /// The help text is written out by hand and lists fewer aliases than Parse accepts, so
        /// renaming an option needs a matching edit here.
        /// </summary>
        internal static void PrintUsage()
        {
            Console.WriteLine("GalvoTia.exe [--silent] [options]");
            Console.WriteLine("  /S, --silent, --quiet   Run unattended (the installer elevates itself)");
            Console.WriteLine("  --continue                Start an update immediately with existing/default settings");
            Console.WriteLine("  --datapath <folder>       Installation folder (default: Program Files\\Sytanex)");
            Console.WriteLine("  --account <email>         Enroll this PC with a Sytanex account");
            Console.WriteLine("  --group <name>            Create/use this group (requires --account)");
            Console.WriteLine("  --devicepassword <value>  Static password: 8+ chars, uppercase, number, special");
            Console.WriteLine("  --no-start-client         Do not launch the client after installation");
            Console.WriteLine("  --enable-command-center   Install/start the technician endpoint (default)");
            Console.WriteLine("  --disable-command-center  Explicitly omit the technician endpoint service");
            Console.WriteLine("  --start-client true|false Explicitly control client launch");
            Console.WriteLine("  --help                    Show this help");
        }
    }
}
