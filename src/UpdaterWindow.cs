/*
 * Finds modpack instances on disk, lets the user pick one, and runs the update for it on a
 * background task while the window stays responsive. Main reads the embedded payload.json into an
 * UpdaterCore and shows the window. Showing the window and the search and browse buttons all go
 * through FindInstances, which fills the combo box from core.Discover; the update button runs
 * core.UpdateCancelable. SetBusy switches the whole UI between idle and busy, creating a fresh
 * CancellationTokenSource when work starts and disposing it when work ends. Once the core invokes
 * its last callback, the writing flag makes cancel and close unavailable until the task finishes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BuildUpUpdater
{
    internal sealed class UpdaterWindow : Form
    {
        private readonly UpdaterCore core;
        private readonly ComboBox instances = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Deine BuildUp-Instanz" };
        private readonly Label location = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, Height = 26, ForeColor = SystemColors.GrayText };
        private readonly TextBox status = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = SystemColors.Control, ScrollBars = ScrollBars.Vertical, AccessibleName = "Update-Status" };
        private readonly ProgressBar progressBar = new ProgressBar { Dock = DockStyle.Fill, Height = 8, Visible = false };
        private readonly Button update = new Button { Text = "BuildUp aktualisieren", AutoSize = true, Padding = new Padding(12, 8, 12, 8), Enabled = false };
        private readonly Button browse = new Button { Text = "Andere Instanz auswählen …", AutoSize = true };
        private readonly Button search = new Button { Text = "Erneut suchen", AutoSize = true };
        private readonly Button close = new Button { Text = "Schließen", AutoSize = true, Padding = new Padding(8) };
        /// <summary>
        /// True between SetBusy(true) and SetBusy(false); while set, closing becomes a cancel
        /// request.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set only after a successful update and cleared by a new selection, so the same instance
        /// cannot be updated twice in a row.
        /// </summary>
        private bool completed;
        /// <summary>
        /// Set from the worker through the core's last callback; once set, neither the close button
        /// nor closing the window cancels anything.
        /// </summary>
        private bool writing;
        /// <summary>
        /// Records a close attempt made while busy so that SetBusy(false) can close the window once
        /// the task has stopped.
        /// </summary>
        private bool closeWhenDone;
        /// <summary>
        /// Replaced on every SetBusy(true) and disposed, but not nulled, on SetBusy(false), so its
        /// token is only usable while busy.
        /// </summary>
        private CancellationTokenSource cancellation;

        private UpdaterWindow(UpdaterCore updater)
        {
            core = updater;
            Text = "BuildUp aktualisieren";
            Font = new Font("Segoe UI", 11F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(660, 450);
            MinimumSize = new Size(600, 440);
            StartPosition = FormStartPosition.CenterScreen;

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 8 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Row 6 holds the status box, the seventh control added below, and takes all leftover
            // height; every other row sizes to its content.
            for (int i = 0; i < layout.RowCount; i++) layout.RowStyles.Add(new RowStyle(i == 6 ? SizeType.Percent : SizeType.AutoSize, i == 6 ? 100 : 0));

            layout.Controls.Add(new Label { Text = "BuildUp aktualisieren", AutoSize = true, Font = new Font("Segoe UI", 18F, FontStyle.Bold), Margin = new Padding(0, 0, 0, 10) });
            layout.Controls.Add(new Label { Text = "Schließe Minecraft und Prism. Klicke danach unten auf Aktualisieren.\nDeine Karten, Wegpunkte und Welten bleiben erhalten.", AutoSize = true, Margin = new Padding(0, 0, 0, 18) });
            layout.Controls.Add(instances);
            layout.Controls.Add(location);
            FlowLayoutPanel folderButtons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 12) };
            folderButtons.Controls.Add(browse);
            folderButtons.Controls.Add(search);
            layout.Controls.Add(folderButtons);
            layout.Controls.Add(progressBar);
            layout.Controls.Add(status);
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 12, 0, 0) };
            buttons.Controls.Add(update);
            buttons.Controls.Add(close);
            layout.Controls.Add(buttons);
            Controls.Add(layout);
            AcceptButton = update;
            CancelButton = close;

            // Close is also the CancelButton, so Escape behaves the same way: it closes when idle,
            // cancels when busy, and does nothing once writing has begun.
            close.Click += delegate { if (!busy) Close(); else if (!writing) cancellation.Cancel(); };
            instances.SelectedIndexChanged += delegate
            {
                // A new selection clears completed so the update button can run again for another
                // instance.
                completed = false;
                Instance selected = instances.SelectedItem as Instance;
                location.Text = selected == null ? "" : selected.Root;
                status.Text = selected == null ? "Wähle die Instanz aus, mit der du spielst." : selected.Name + " ist ausgewählt.\r\nNeoForge: " + selected.NeoForge + "\r\nDie benötigte Version wird beim Aktualisieren vom BuildUp-Server abgefragt.";
                update.Enabled = !busy && selected != null;
                update.Text = "BuildUp aktualisieren";
            };
            browse.Click += async delegate
            {
                using (var dialog = new FolderBrowserDialog())
                {
                    dialog.Description = "Wähle deinen Prism-Ordner, den BuildUp-Instanzordner oder dessen .minecraft-Ordner.";
                    dialog.ShowNewFolderButton = false;
                    // A chosen folder is searched on its own, in place of the default roots.
                    if (dialog.ShowDialog(this) == DialogResult.OK) await FindInstances(new[] { dialog.SelectedPath });
                }
            };
            search.Click += async delegate { await FindInstances(DefaultRoots()); };
            Shown += async delegate { await FindInstances(DefaultRoots()); };
            update.Click += async delegate
            {
                if (busy || completed) return;
                Instance selected = instances.SelectedItem as Instance;
                if (selected == null) return;

                SetBusy(true);
                // Progress is created on the UI thread, so reports run there; the busy check drops
                // any report that arrives after SetBusy(false) has shown the final message.
                var progress = new Progress<string>(text => { if (busy) status.Text = text; });
                // cancellation.Token is read when the lambda runs on the worker, after
                // SetBusy(true) has created the source; the last delegate uses Invoke because it
                // runs off the UI thread and must change form state.
                Func<Instance> work = () => core.UpdateCancelable(selected,
                    UpdaterCore.EnsureClosed,
                    text => ((IProgress<string>)progress).Report(text),
                    cancellation.Token,
                    delegate { Invoke(new Action(delegate { writing = true; close.Enabled = false; })); });
                // Any outcome goes through SetBusy(false); on failure or cancel the button is
                // relabelled as a retry, on success focus moves to close.
                try
                {
                    Instance updated = await Task.Run(work);
                    completed = true;
                    status.Text = "Erfolgreich eingerichtet. NeoForge " + updated.NeoForge + " ist ausgewählt.\r\n\r\nDu kannst dieses Fenster schließen, Prism öffnen und BuildUp starten. Prism lädt benötigte Loader-Dateien; der Starthelfer lädt das Pack. Bewahre diese EXE für spätere NeoForge-Updates auf.";
                }
                catch (OperationCanceledException) { status.Text = "Abgebrochen. Es wurde nichts geändert."; }
                catch (Exception exception){ status.Text = "Das Update wurde nicht abgeschlossen.\r\n\r\n" + exception.Message; }
                finally { SetBusy(false); if (completed) close.Focus(); else update.Text = "Erneut versuchen"; }
            };
            // While busy, closing is always refused; before writing starts it also cancels the
            // task and asks SetBusy(false) to close the window afterwards.
            FormClosing += delegate(object sender, FormClosingEventArgs args)
            {
                if (!busy) return;
                args.Cancel = true;
                if (!writing) { closeWhenDone = true; cancellation.Cancel(); }
            };
        }

        private void SetBusy(bool value)
        {
            busy = value;
            if (busy) { cancellation = new CancellationTokenSource(); writing = false; }
            else { if (cancellation != null) cancellation.Dispose(); writing = false; }
            instances.Enabled = browse.Enabled = search.Enabled = !busy;
            close.Enabled = !writing;
            close.Text = busy ? "Abbrechen" : "Schließen";
            update.Enabled = !busy && !completed && instances.SelectedItem != null;
            update.Text = busy ? "Wird aktualisiert …" : completed ? "Eingerichtet" : "BuildUp aktualisieren";
            progressBar.Visible = busy;
            progressBar.Style = busy ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
            // BeginInvoke defers Close until the current handler, which is still inside its
            // finally block, has returned.
            if (!busy && closeWhenDone) BeginInvoke(new Action(Close));
        }

        private string[] DefaultRoots()
        {
            // The roaming and local PrismLauncher folders, plus the folder this program runs from.
            return new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrismLauncher"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrismLauncher"), AppDomain.CurrentDomain.BaseDirectory };
        }

        /// <summary>
        /// Runs core.Discover on a worker with the current token, then rebuilds the combo box on
        /// the UI thread; cancellation and errors leave the previous list untouched.
        /// </summary>
        private async Task FindInstances(IEnumerable<string> roots)
        {
            SetBusy(true);
            status.Text = "Suche deine BuildUp-Instanz …";
            Func<List<Instance>> work = delegate { return core.Discover(roots, cancellation.Token); };
            try
            {
                List<Instance> found = await Task.Run(work);
                // Throws even when Discover returned normally, so a search cancelled late still
                // reports as cancelled and does not replace the list.
                cancellation.Token.ThrowIfCancellationRequested();
                instances.Items.Clear();
                foreach (Instance instance in found) instances.Items.Add(instance);
                // Exactly one match is selected automatically, which fires SelectedIndexChanged
                // and fills location and status; zero or several leave nothing selected.
                instances.SelectedIndex = found.Count == 1 ? 0 : -1;
                if (found.Count != 1)
                {
                    // Cleared here because no selection handler fills it when nothing is selected.
                    location.Text = "";
                    status.Text = found.Count == 0
                        ? "Hier wurde keine passende BuildUp-Instanz gefunden.\r\nWähle über „Andere Instanz auswählen“ deinen Prism- oder BuildUp-Ordner aus."
                        : "Mehrere Instanzen gefunden. Wähle oben die aus, mit der du spielst.";
                    // The core's discovery errors are listed only when nothing was found, to
                    // explain the empty result.
                    if (found.Count == 0 && core.DiscoveryErrors.Count > 0) status.Text += "\r\n\r\n" + string.Join("\r\n", core.DiscoveryErrors);
                }
            }
            catch (OperationCanceledException) { status.Text = "Suche abgebrochen. Es wurde nichts geändert."; }
            catch (Exception exception) { status.Text = "Die Suche ist fehlgeschlagen.\r\n" + exception.Message; }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// WinForms and the folder dialog need a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                // If the payload.json resource is missing, the stream is null and the StreamReader
                // constructor throws ArgumentNullException, which ends up in the message box
                // below.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.json"))
                using (StreamReader reader = new StreamReader(stream)) Application.Run(new UpdaterWindow(new UpdaterCore(reader.ReadToEnd())));
            }
            catch (Exception exception)
            {
                MessageBox.Show("BuildUp konnte den Helfer nicht starten.\n\n" + exception.Message, "BuildUp aktualisieren", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
