using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace GalvoTia
{
    /// <summary>
    /// The attended install: one button starts InstallerEngine.Install and then closes the window.
    /// </summary>
    internal sealed class InstallerForm : Form
    {
        private readonly string destination;
        private readonly InstallerOptions options;
        private readonly Label status = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Button action = new Button();
        private bool running;
        private bool finished;

        /// <summary>
        /// 0 after a finished install; 1 after a failed one or when the window closes before one.
        /// </summary>
        internal int ExitCode = 1;

        internal InstallerForm(string destination, InstallerOptions options, bool startImmediately)
        {
            this.destination = destination;
            this.options = options;
            Text = "Sytanex Setup";
            ClientSize = new Size(480, 200);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            Label title = new Label();
            title.Text = "Sytanex";
            title.Font = new Font(Font.FontFamily, 16F, FontStyle.Bold);
            title.SetBounds(20, 16, 440, 32);
            status.Text = "Sytanex will be installed in " + destination;
            status.SetBounds(20, 56, 440, 48);
            progress.SetBounds(20, 112, 440, 20);
            action.Text = "Install";
            action.SetBounds(360, 152, 100, 30);
            action.Click += delegate
            {
                if (finished) Close();
                else StartInstall();
            };
            Controls.AddRange(new Control[] { title, status, progress, action });

            // --continue starts the update as soon as the window is on screen.
            Shown += delegate
            {
                if (startImmediately) StartInstall();
            };
            // Closing ends the process, which must not happen between the backup and a rollback.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (running) e.Cancel = true;
            };
        }

        private void StartInstall()
        {
            running = true;
            action.Enabled = false;
            // The install runs off the UI thread, in an STA thread like Main's, because the engine
            // creates the shell's COM objects for the shortcut and the client start.
            Thread worker = new Thread(delegate()
            {
                string failure = null;
                try
                {
                    InstallerEngine.Install(destination, options,
                        delegate(string message) { BeginInvoke((MethodInvoker)delegate { status.Text = message; }); },
                        delegate(int value) { BeginInvoke((MethodInvoker)delegate { progress.Value = value; }); });
                }
                catch (Exception error)
                {
                    failure = error.Message;
                }
                BeginInvoke((MethodInvoker)delegate
                {
                    // After a finished install the label keeps the last report, "Sytanex is ready."
                    if (failure != null) status.Text = failure;
                    ExitCode = failure == null ? 0 : 1;
                    running = false;
                    finished = true;
                    action.Text = "Close";
                    action.Enabled = true;
                });
            });
            worker.SetApartmentState(ApartmentState.STA);
            worker.IsBackground = true;
            worker.Start();
        }
    }
}
