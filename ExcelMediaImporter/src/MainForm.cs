/*
 * Builds a two-column settings form. Each job button copies the login fields into LoginModel and
 * hands a newly built job to JobEngine. A static ManualResetEvent carries Pause/Resume: the button
 * resets or sets it, and jobs call CheckPauseResumeState to block while it is reset. Engine events
 * disable the job buttons and enable Pause/Resume for the length of a run, and status text from
 * SystemTrayModel reaches the label on the UI thread.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using ExcelMediaImporter.Common.Jobs;
using ExcelMediaImporter.Jobs;
using QuasaRo.Common.Data;
using QuasaRo.Import.Core.Models;

namespace ExcelMediaImporter
{
    /// <summary>
    /// The connection, the files and each job's settings, a button a job, Pause/Resume and what the
    /// jobs tell the user.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Starts signalled, so jobs run until Pause is pressed; it is static because the static
        /// CheckPauseResumeState reads it from job threads that hold no form reference.
        /// </summary>
        private static readonly ManualResetEvent Resumed = new ManualResetEvent(true);

        private readonly TableLayoutPanel _layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
        private readonly TextBox _apiUrl = new TextBox { Text = "http://127.0.0.1:8090/apiv2/" };
        private readonly TextBox _clientIdentity = new TextBox();
        private readonly TextBox _clientPassword = new TextBox { UseSystemPasswordChar = true };
        private readonly CheckBox _ignoreSslErrors = new CheckBox();
        private readonly TextBox _excelFile = new TextBox();
        private readonly TextBox _outputDirectory = new TextBox();
        /// <summary>
        /// Values are decimal and are cast to int when a job is built; the maxima keep that cast in
        /// range.
        /// </summary>
        private readonly NumericUpDown _maxNoOfItems = new TypedNumericUpDown { Maximum = 1000000, Value = 100 };
        private readonly NumericUpDown _skip = new TypedNumericUpDown { Maximum = 1000000 };
        /// <summary>
        /// Index 1 builds an OriginalFormat for the export; index 0 passes a null Format.
        /// </summary>
        private readonly ComboBox _format = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Items = { "Default (jpeg)", "Original" }, SelectedIndex = 0 };
        private readonly NumericUpDown _mediaItemId = new TypedNumericUpDown { Maximum = int.MaxValue };
        private readonly Button _pauseResume = new Button { Text = "Pause", Enabled = false };
        private readonly Label _status = new Label { AutoSize = true };
        private readonly FlowLayoutPanel _jobButtons = new FlowLayoutPanel { AutoSize = true };

        public MainForm()
        {
            Text = "Excel Media Importer";
            Width = 640;
            Height = 480;
            AddRow("API URL", _apiUrl);
            AddRow("Client identity", _clientIdentity);
            AddRow("Client password", _clientPassword);
            AddRow("Ignore SSL errors", _ignoreSslErrors);
            AddRow("Excel file", _excelFile);
            AddRow("Output folder (path, ftp:// or sftp://)", _outputDirectory);
            AddRow("Import: max. items", _maxNoOfItems);
            AddRow("Import: skip rows", _skip);
            AddRow("Export: format", _format);
            AddRow("Tests: media item id", _mediaItemId);
            // Each lambda runs at click time, so the job reads the fields as they are then, not as
            // they are here.
            AddJobButton("Import media", () => new ImportMediaJob { InputFile = _excelFile.Text, MaxNoOfItems = (int)_maxNoOfItems.Value, Skip = (int)_skip.Value });
            AddJobButton("Import metadata", () => new ImportMetadataJob { InputFile = _excelFile.Text });
            AddJobButton("Export", () => new ExportOriginalFilesJob { InputFile = _excelFile.Text, OutputDirectory = _outputDirectory.Text, Format = _format.SelectedIndex == 1 ? new OriginalFormat() : null });
            AddJobButton("Run tests", () => new RunTestsJob { MediaItemId = (int)_mediaItemId.Value });
            _jobButtons.Controls.Add(_pauseResume);
            AddRow("", _jobButtons);
            AddRow("", _status);
            Controls.Add(_layout);

            _pauseResume.Click += (sender, args) =>
            {
                // WaitOne(0) only tests the event without blocking: true means running, so the
                // click pauses; false means paused, so it resumes.
                if (Resumed.WaitOne(0))
                {
                    Resumed.Reset();
                    _pauseResume.Text = "Resume";
                }
                else
                {
                    Resumed.Set();
                    _pauseResume.Text = "Pause";
                }
            };
            // InformUser is called from job code, which need not run on the UI thread, so the
            // label is set through BeginInvoke.
            SystemTrayModel.UserInformed += text => BeginInvoke((Action)(() => _status.Text = text));
            JobEngine.Instance.JobStarting += (sender, args) => SetRunning(true);
            // Completion is marshalled to the UI thread before the buttons switch back and the
            // pause state is cleared.
            JobEngine.Instance.JobCompleted += (sender, args) => BeginInvoke((Action)(() => SetRunning(false)));
        }

        /// <summary>
        /// Called by a job between its steps: blocks the job's thread while paused.
        /// </summary>
        public static void CheckPauseResumeState()
        {
            // Returns at once while signalled; after Pause it blocks until Resume, or until
            // SetRunning sets the event when a job starts or ends.
            Resumed.WaitOne();
        }

        private void AddRow(string label, Control control)
        {
            control.Dock = DockStyle.Fill;
            _layout.Controls.Add(new Label { Text = label, AutoSize = true });
            _layout.Controls.Add(control);
        }

        private void AddJobButton(string text, Func<IJob> createJob)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (sender, args) =>
            {
                // ValidateChildren makes each TypedNumericUpDown parse its typed text first, so
                // createJob reads the values shown.
                ValidateChildren();
                // The credentials go to the shared LoginModel before the job runs, so the job uses
                // those shown at click time.
                LoginModel.Instance.ApiUrl = _apiUrl.Text;
                LoginModel.Instance.ClientIdentity = _clientIdentity.Text;
                LoginModel.Instance.ClientPassword = _clientPassword.Text;
                LoginModel.Instance.IgnoreSslErrors = _ignoreSslErrors.Checked;
                JobEngine.Instance.Run(createJob());
            };
            _jobButtons.Controls.Add(button);
        }

        private void SetRunning(bool running)
        {
            foreach (Control control in _jobButtons.Controls)
            {
                // The Pause/Resume button shares this panel with the job buttons: while running
                // only it is enabled, otherwise only the job buttons are.
                control.Enabled = control == _pauseResume ? running : !running;
            }
            // Setting the event and text clears any pause left from an earlier run, so a job does
            // not start paused.
            Resumed.Set();
            _pauseResume.Text = "Pause";
        }

        /// <summary>
        /// A NumericUpDown that parses its text when validated: under Mono a number typed over the old one
        /// is otherwise taken only every second time.
        /// </summary>
        private class TypedNumericUpDown : NumericUpDown
        {
            protected override void OnValidating(CancelEventArgs e)
            {
                // ValidateEditText moves the typed text into Value before the base validating
                // handlers run.
                ValidateEditText();
                base.OnValidating(e);
            }
        }
    }
}
