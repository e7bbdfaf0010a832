/*
 * Integration tests that run the whole install through Program.Main or InstallerEngine. The sc.exe
 * and netsh.exe from stubs/ are put first on PATH. Each test gets a fresh temp root, whose service
 * store and firewall-rules file are named to those tools through SC_STUB_ROOT and
 * NETSH_STUB_RULES. The tests check a fresh install, an update that replaces the folder and drops
 * the technician service, rollback after a failure once the backup exists, service restart after a
 * failure before it, and the window driven to completion with startImmediately set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace GalvoTia.Tests
{
    /// <summary>
    /// Installs through the stand-ins in stubs/, each test in its own folder and its own service
    /// and firewall stores. The client is never started: Mono aborts on the shell's COM object.
    /// </summary>
    public class InstallTests : IDisposable
    {
        /// <summary>
        /// The static initializer runs FindStubs once, before any test, which also puts stubs/
        /// first on PATH for every process the tests start.
        /// </summary>
        private static readonly string Stubs = FindStubs();
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own GUID-named root.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "GalvoTia.Tests-" + Guid.NewGuid().ToString("N"));
        private readonly string folder;
        private readonly string services;

        public InstallTests()
        {
            folder = Path.Combine(root, "Sytanex");
            services = Path.Combine(root, "services");
            Directory.CreateDirectory(root);
            // These variables are process-wide and inherited by the sc.exe and netsh.exe processes
            // that are started. That is one reason tests must not run in parallel.
            Environment.SetEnvironmentVariable("SC_STUB_ROOT", services);
            Environment.SetEnvironmentVariable("NETSH_STUB_RULES", Path.Combine(root, "firewall-rules"));
        }

        public void Dispose()
        {
            // SC_STUB_ROOT is set back to this test's store because one test points it below a
            // plain file; the deletes below then act on this test's services.
            Environment.SetEnvironmentVariable("SC_STUB_ROOT", services);
            Sc("delete", "SytanexTech");
            Sc("delete", "SytanexAgent");
            // Deleting the root removes the installed folder together with the service and
            // firewall stores.
            Directory.Delete(root, true);
        }

        [Fact]
        public void NewInstallRegistersServicesFirewallMachineAndEnrollment()
        {
            // Install already adds --silent, --no-start-client and --datapath, so only the
            // enrollment values are passed here.
            Assert.Equal(0, Install("--account", "desk@example.com", "--group", "Front Desk", "--devicepassword", "Sytanex#2026"));

            string payload = Path.Combine(Stubs, "payload");
            // Substring keeps the leading separator of each relative path, e.g. payload\Agent\x
            // maps to folder\Agent\x.
            foreach (string file in Directory.GetFiles(payload, "*", SearchOption.AllDirectories))
            {
                Assert.True(File.Exists(folder + file.Substring(payload.Length)), file);
            }
            // The technician service is expected to run too, because the parser enables it by
            // default.
            Assert.Contains("4  RUNNING", Sc("query", "SytanexAgent"));
            Assert.Contains("4  RUNNING", Sc("query", "SytanexTech"));
            string rules = File.ReadAllText(Path.Combine(root, "firewall-rules"));
            foreach (string rule in new[] { "Sytanex Agent UDP In", "Sytanex Viewer Out", "Sytanex Client Out", "Sytanex Technician UDP In" })
            {
                // The tab after the name means the whole rule name must be followed by the next
                // field, not just appear as a prefix.
                Assert.Contains(rule + "\t", rules);
            }
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Sytanex"))
            {
                Assert.Equal(folder, key.GetValue("InstallDir"));
            }
            string enrollmentPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Sytanex", "install-enrollment.json");
            Dictionary<string, object> enrollment = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(enrollmentPath));
            Assert.Equal("desk@example.com", enrollment["accountEmail"]);
            Assert.Equal("Front Desk", enrollment["groupName"]);
            // The stored value is Base64 of DPAPI data protected for the machine scope with no
            // entropy, so unprotecting it must give back the UTF-8 password.
            byte[] password = ProtectedData.Unprotect(Convert.FromBase64String((string)enrollment["staticPasswordProtected"]), null, DataProtectionScope.LocalMachine);
            Assert.Equal("Sytanex#2026", Encoding.UTF8.GetString(password));
        }

        [Fact]
        public void UpdateReplacesTheFolderAndDropsTheTechnicianEndpoint()
        {
            Assert.Equal(0, Install());
            File.WriteAllText(Path.Combine(folder, "old-only.txt"), "previous");

            // The second install into the same folder takes the update path, now with the
            // technician endpoint turned off.
            Assert.Equal(0, Install("--disable-command-center"));

            // sc query of the removed technician service must print 1060 instead of a state, while
            // the agent must be running again.
            Assert.Contains("1060", Sc("query", "SytanexTech"));
            Assert.Contains("4  RUNNING", Sc("query", "SytanexAgent"));
            // The stale file being gone shows the folder was replaced, not merged, and no rollback
            // folder may be left beside it.
            Assert.False(File.Exists(Path.Combine(folder, "old-only.txt")));
            Assert.Empty(Directory.GetDirectories(root, "Sytanex.rollback-*"));
        }

        [Fact]
        public void FailedUpdateRestoresThePreviousFolder()
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "old-only.txt"), "previous");
            // A service store below a plain file cannot be written, so registering the agent fails
            // after the previous folder has been moved aside.
            File.WriteAllText(Path.Combine(root, "plain"), "");
            Environment.SetEnvironmentVariable("SC_STUB_ROOT", Path.Combine(root, "plain", "services"));

            // Main catches the engine's exception and returns 1 in silent mode.
            Assert.Equal(1, Install());

            // The old file must be back and the new build's BUILD-MANIFEST.json must be absent, so
            // the backup replaced the partial install.
            Assert.Equal("previous", File.ReadAllText(Path.Combine(folder, "old-only.txt")));
            Assert.False(File.Exists(Path.Combine(folder, "BUILD-MANIFEST.json")));
            Assert.Empty(Directory.GetDirectories(root, "Sytanex.rollback-*"));
        }

        [Fact]
        public void FailureBeforeTheBackupRestartsThePreviousServices()
        {
            Assert.Equal(0, Install());

            // A failure where the backup would begin stands for any failure before it, such as the
            // strict stop check: the previous installation and its services are still untouched.
            Assert.Throws<IOException>(delegate
            {
                // The engine is called directly because its status callback is the hook: throwing
                // on the backup message stops the install just before anything is moved.
                InstallerEngine.Install(folder, new InstallerOptions(), delegate(string message)
                {
                    if (message == "Backing up the previous installation...") throw new IOException(message);
                }, delegate { });
            });

            // Both services from the first install must be running again, and its manifest must
            // still be there.
            Assert.Contains("4  RUNNING", Sc("query", "SytanexAgent"));
            Assert.Contains("4  RUNNING", Sc("query", "SytanexTech"));
            Assert.True(File.Exists(Path.Combine(folder, "BUILD-MANIFEST.json")));
        }

        [Fact]
        public void WindowWithContinueInstallsUntilReady()
        {
            string label = null;
            string button = null;
            int exitCode = -1;
            // The form gets its own STA thread with a message loop; the test thread only waits on
            // Join.
            Thread ui = new Thread(delegate()
            {
                InstallerOptions options = new InstallerOptions();
                using (InstallerForm form = new InstallerForm(folder, options, true))
                {
                    // The status label is found by its starting text, which sets it apart from the
                    // title label.
                    Label status = form.Controls.OfType<Label>().Single(delegate(Label candidate) { return candidate.Text == "Sytanex will be installed in " + folder; });
                    Button action = form.Controls.OfType<Button>().Single();
                    System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer();
                    poll.Interval = 200;
                    // The button is re-enabled only after running is false, so Close here is not
                    // cancelled by FormClosing.
                    poll.Tick += delegate
                    {
                        if (status.Text == "Sytanex is ready." && action.Enabled) form.Close();
                    };
                    poll.Start();
                    Application.Run(form);
                    // The values are copied out before the form is disposed and are read on the
                    // test thread after Join.
                    label = status.Text;
                    button = action.Text;
                    exitCode = form.ExitCode;
                }
            });
            ui.IsBackground = true;
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();

            // The 90-second Join fails the test instead of hanging, and IsBackground lets the
            // process exit even if the window never closes.
            Assert.True(ui.Join(TimeSpan.FromSeconds(90)), "The window did not reach \"Sytanex is ready.\"");
            Assert.Equal("Sytanex is ready.", label);
            Assert.Equal("Close", button);
            Assert.Equal(0, exitCode);
            Assert.True(File.Exists(Path.Combine(folder, "Agent", "service", "sytanex-agent.exe")));
        }

        private int Install(params string[] extra)
        {
            // --no-start-client keeps the engine from starting the client, which the class comment
            // says Mono aborts on.
            return Program.Main(new[] { "--silent", "--no-start-client", "--datapath", folder }.Concat(extra).ToArray());
        }

        private static string Sc(string command, string service)
        {
            using (Process process = new Process())
            {
                // The service name is passed unquoted; the names used here contain no spaces.
                process.StartInfo = new ProcessStartInfo("sc.exe", command + " " + service) { UseShellExecute = false, RedirectStandardOutput = true };
                process.Start();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Finds stubs/ above the test's output folder and puts it first on PATH, so the engine's
        /// sc.exe and netsh.exe are the stand-ins.
        /// </summary>
        private static string FindStubs()
        {
            DirectoryInfo directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(directory.FullName, "stubs"))) directory = directory.Parent;
            string stubs = Path.Combine(directory.FullName, "stubs");
            // Putting stubs/ first on PATH means sc.exe and netsh.exe resolve there for this
            // process and for every process it starts.
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            return stubs;
        }
    }
}
