/*
 * Holds install settings, and LaunchClient defaults to false here, unlike the parsed command-line
 * options.
 */
namespace GalvoTia
{
    internal sealed class InstallerOptions
    {
        internal bool LaunchClient;
        internal bool EnableTechnicianEndpoint = true;
        internal string AccountEmail = "";
        internal string GroupName = "";
        internal string StaticPassword = "";
    }
}
