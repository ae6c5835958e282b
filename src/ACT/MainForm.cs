/*
 * Builds the tool's window and drives one connection test at a time. StartTest checks the chosen
 * data center, resets the screen and runs a Tester on a background thread. The Tester's Progress,
 * Result, Sample and Finished events are passed to the UI thread with BeginInvoke, where they
 * update the progress bar, the results list, the live graph and the verdict. When the test
 * finishes, the report is saved to the Desktop and the report buttons are enabled. The chosen data
 * center is remembered in the current user's registry between runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ACT
{
    internal class MainForm : Form
    {
        /// <summary>
        /// LatencyGraph also uses this color for its latency line.
        /// </summary>
        internal static readonly Color Orange = Color.FromArgb(243, 146, 55);
        private static readonly Color Dark = Color.FromArgb(51, 51, 51);

        private ComboBox _dc, _len;
        private Button _start, _stop, _save, _copy, _open;
        private ProgressBar _progress;
        private Label _status, _verdict, _live;
        private ListView _list;
        private LatencyGraph _graph;
        private Tester _tester;
        private string _report, _reportPath;
        /// <summary>
        /// Holds the most recent 60 samples, which feed the live label's average, worst value and
        /// timeout count.
        /// </summary>
        private readonly List<double> _live60 = new List<double>();

        public MainForm()
        {
            Text = Config.AppName;
            Font = new Font("Segoe UI", 9F);
            ClientSize = new Size(1040, 780);
            MinimumSize = new Size(900, 660);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(246, 246, 246);
            // The window uses the executable's own icon. Any failure leaves the default icon in
            // place.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // -------------------------------------------------- header
            Panel header = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = Color.White };
            PictureBox logo = new PictureBox { Location = new Point(16, 10), Size = new Size(200, 77), SizeMode = PictureBoxSizeMode.Zoom };
            var stream = typeof(MainForm).Assembly.GetManifestResourceStream("ACT.logo.png");
            // The logo is an embedded resource. If it is missing, the picture box stays empty.
            if (stream != null) logo.Image = Image.FromStream(stream);
            Label title = new Label { Text = "Connection Tool", Font = new Font("Segoe UI", 18F, FontStyle.Bold), ForeColor = Dark, AutoSize = true, Location = new Point(236, 18) };
            Label sub = new Label { Text = "Checks your internet connection to Advantage Cloud and tells you what is slowing it down.", ForeColor = Color.DimGray, AutoSize = true, Location = new Point(239, 56) };
            header.Controls.AddRange(new Control[] { logo, title, sub });

            Panel accent = new Panel { Dock = DockStyle.Top, Height = 3, BackColor = Orange };

            // -------------------------------------------------- options
            Panel opts = new Panel { Dock = DockStyle.Top, Height = 54, Padding = new Padding(12) };
            Label dcLabel = new Label { Text = "Your data center:", AutoSize = true, Location = new Point(16, 19) };
            _dc = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(126, 15), Width = 170 };
            // Index 0 is a placeholder, so list index n maps to Config.DataCenters[n - 1].
            _dc.Items.Add("-- select --");
            foreach (string[] d in Config.DataCenters)
                _dc.Items.Add(d[0]);
            _dc.SelectedIndex = 0;
            string saved = LoadSetting("DataCenter");
            // A remembered data center is restored only if it still appears in the list.
            if (saved != null && _dc.Items.Contains(saved))
                _dc.SelectedItem = saved;

            Label lenLabel = new Label { Text = "Stability test:", AutoSize = true, Location = new Point(316, 19) };
            _len = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(406, 15), Width = 110 };
            // These minute values must stay in the same order as the array in StartTest, which
            // maps the selected index back to a number.
            foreach (int m in new int[] { 1, 3, 5, 10, 15 })
                _len.Items.Add(m + (m == 1 ? " minute" : " minutes"));
            _len.SelectedIndex = 1;   // 3 minutes

            _start = MakeButton("Start test", Orange, Color.White, new Point(536, 11), 120);
            _stop = MakeButton("Stop", Color.White, Dark, new Point(664, 11), 80);
            _stop.Enabled = false;
            _start.Click += (s, e) => StartTest();
            // Stop only asks the tester to end. Start stays disabled until OnFinished runs.
            _stop.Click += (s, e) => { if (_tester != null) _tester.Stop(); _stop.Enabled = false; };

            opts.Controls.AddRange(new Control[] { dcLabel, _dc, lenLabel, _len, _start, _stop });

            // -------------------------------------------------- progress
            Panel prog = new Panel { Dock = DockStyle.Top, Height = 50 };
            _progress = new ProgressBar { Location = new Point(16, 4), Height = 18, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            _status = new Label { Text = "Select your data center and click Start test.", Location = new Point(16, 27), AutoSize = true, ForeColor = Dark };
            prog.Controls.AddRange(new Control[] { _progress, _status });
            // Keeps the progress bar stretched to the panel with a 16 px margin on each side.
            prog.Resize += (s, e) => _progress.Width = prog.Width - 32;

            // -------------------------------------------------- results list
            _list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                BorderStyle = BorderStyle.None
            };
            _list.Columns.Add("Area", 190);
            _list.Columns.Add("Check", 220);
            _list.Columns.Add("Result", 60);
            _list.Columns.Add("Details", 540);
            Panel listPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 0, 16, 8) };
            listPanel.Controls.Add(_list);

            // -------------------------------------------------- live latency graph
            Panel graphPanel = new Panel { Dock = DockStyle.Bottom, Height = 190, Padding = new Padding(16, 4, 16, 4) };
            _graph = new LatencyGraph { Dock = DockStyle.Fill };
            _live = new Label { Dock = DockStyle.Top, Height = 20, ForeColor = Dark, Text = "Live latency: -" };
            // The graph is added before the label, so the Top-docked label is laid out first and
            // the graph fills the space beneath it.
            graphPanel.Controls.Add(_graph);
            graphPanel.Controls.Add(_live);

            // -------------------------------------------------- report area
            Panel report = new Panel { Dock = DockStyle.Bottom, Height = 92, BackColor = Color.White, Padding = new Padding(16, 8, 16, 8) };
            _verdict = new Label
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
                ForeColor = Dark,
                Text = ""
            };
            FlowLayoutPanel right = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 340, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(0, 18, 0, 0) };
            _save = MakeButton("Save report", Color.White, Dark, Point.Empty, 100);
            _copy = MakeButton("Copy report", Color.White, Dark, Point.Empty, 100);
            _open = MakeButton("Open report", Color.White, Dark, Point.Empty, 100);
            _save.Enabled = _open.Enabled = _copy.Enabled = false;
            _save.Click += (s, e) => SaveReportAs();
            // Copy is enabled only after OnFinished has set _report.
            _copy.Click += (s, e) => { Clipboard.SetText(_report); _status.Text = "Report copied - paste it into an email to Torrivel support."; };
            // The path is quoted so Notepad receives it as a single argument even when it contains
            // spaces.
            _open.Click += (s, e) => { if (_reportPath != null) Process.Start("notepad.exe", "\"" + _reportPath + "\""); };
            right.Controls.AddRange(new Control[] { _save, _copy, _open });
            report.Controls.Add(_verdict);
            report.Controls.Add(right);

            // add in reverse dock order
            Controls.Add(listPanel);
            // The Fill panel is added first, so it docks last and takes only the space left
            // between the top and bottom panels. The header is added last, so it docks first and
            // sits at the very top.
            Controls.Add(graphPanel);
            Controls.Add(report);
            Controls.Add(prog);
            Controls.Add(opts);
            Controls.Add(accent);
            Controls.Add(header);
        }

        private static Button MakeButton(string text, Color back, Color fore, Point loc, int width)
        {
            Button b = new Button
            {
                Text = text,
                BackColor = back,
                ForeColor = fore,
                FlatStyle = FlatStyle.Flat,
                Location = loc,
                Width = width,
                Height = 32,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            // White buttons get a silver border so they stand out on white backgrounds. Colored
            // buttons use their fill color as the border.
            b.FlatAppearance.BorderColor = (back == Color.White) ? Color.Silver : back;
            return b;
        }

        // ------------------------------------------------------------------
        private void StartTest()
        {
            // Index 0 is the placeholder, which means no data center has been chosen yet.
            if (_dc.SelectedIndex <= 0)
            {
                MessageBox.Show(this, "Please select the data center you connect to.\n\nIf you are not sure, ask Torrivel support.",
                    Config.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string[] dc = Config.DataCenters[_dc.SelectedIndex - 1];
            SaveSetting("DataCenter", dc[0]);

            // Clears everything from the previous run and locks the options so they cannot change
            // while the test runs.
            _list.Items.Clear();
            _graph.Clear();
            _live60.Clear();
            _verdict.Text = "";
            _verdict.ForeColor = Dark;
            _report = null;
            _reportPath = null;
            _start.Enabled = false;
            _dc.Enabled = false;
            _len.Enabled = false;
            _stop.Enabled = true;
            _save.Enabled = _open.Enabled = _copy.Enabled = false;

            // StabilityMinutes reads an array in the same order as the _len items; for example,
            // index 1 gives 3 minutes.
            _tester = new Tester
            {
                DataCenter = dc[0],
                Gateway = dc[1],
                StabilityMinutes = new int[] { 1, 3, 5, 10, 15 }[_len.SelectedIndex],
                ClipboardRoundTrip = token => (string)Invoke((Func<string>)(() =>
                {
                    // Invoke runs this clipboard work on the UI thread and blocks the tester until
                    // it returns. If anything fails, the exception message is returned in place of
                    // the text read back.
                    try
                    {
                        // The current clipboard contents are saved, the token is written and read
                        // back, and then the old contents are put back.
                        IDataObject backup = null;
                        try { backup = Clipboard.GetDataObject(); } catch { }
                        Clipboard.SetText(token);
                        string got = Clipboard.GetText();
                        // Passing true keeps the restored data on the clipboard after the
                        // application exits.
                        if (backup != null) { try { Clipboard.SetDataObject(backup, true); } catch { } }
                        return got;
                    }
                    catch (Exception ex) { return ex.Message; }
                }))
            };
            // The value is clamped to 0 to 100 because ProgressBar.Value throws outside its range.
            _tester.Progress += (p, t) => BeginInvoke((Action)(() => { _progress.Value = Math.Max(0, Math.Min(100, p)); _status.Text = t; }));
            _tester.Result += r => BeginInvoke((Action)(() => AddRow(r)));
            _tester.Sample += ms => BeginInvoke((Action)(() => OnSample(ms)));
            _tester.Finished += rep => BeginInvoke((Action)(() => OnFinished(rep)));

            // As a background thread, it does not keep the process alive after the window closes.
            Thread t = new Thread(_tester.Run);
            t.IsBackground = true;
            t.Start();
        }

        private void AddRow(TestResult r)
        {
            ListViewItem item = new ListViewItem(new string[] { r.Group, r.Name, Tester.Label(r.Status), r.Detail });
            // Pass, Warn and Fail rows get green, amber and red backgrounds. Info and Running rows
            // stay white.
            if (r.Status == Status.Pass)
                item.BackColor = Color.FromArgb(235, 248, 238);
            else if (r.Status == Status.Warn)
                item.BackColor = Color.FromArgb(255, 244, 222);
            else if (r.Status == Status.Fail)
                item.BackColor = Color.FromArgb(253, 228, 228);
            else
                item.BackColor = Color.White;
            item.ToolTipText = r.Detail;
            _list.Items.Add(item);
            // Scrolls so the newest row is visible.
            item.EnsureVisible();
        }

        private void OnSample(double ms)
        {
            _graph.AddSample(ms);
            _live60.Add(ms);
            // Keeps only the most recent 60 samples.
            if (_live60.Count > 60) _live60.RemoveAt(0);
            // Timeouts are counted separately and left out of the average and worst values. If
            // every sample timed out, both values show 0.
            var ok = _live60.Where(v => v >= 0).ToList();
            int timeouts = _live60.Count(v => v < 0);
            _live.Text = string.Format("Live latency: {0}    |   last minute: avg {1:0} ms, worst {2:0} ms, timeouts {3}",
                ms < 0 ? "TIMEOUT" : (ms.ToString("0") + " ms"),
                ok.Count > 0 ? ok.Average() : 0,
                ok.Count > 0 ? ok.Max() : 0,
                timeouts);
            // The label turns red when the latest sample timed out or is above Config.LatencyFair.
            _live.ForeColor = (ms < 0 || ms > Config.LatencyFair) ? Color.FromArgb(200, 40, 40) : Dark;
        }

        private void OnFinished(string report)
        {
            _report = report;
            // The verdict is the first line starting with "RESULT:" plus the line after it. For
            // example, "RESULT: GOOD" followed by a summary shows "GOOD" above that summary. Trim
            // removes any carriage return left by splitting on '\n'.
            string[] lines = report.Split('\n');
            string result = lines.FirstOrDefault(l => l.StartsWith("RESULT:")) ?? "";
            int i = Array.IndexOf(lines, result);
            _verdict.Text = result.Replace("RESULT: ", "").Trim()
                          + ((i >= 0 && i + 1 < lines.Length) ? Environment.NewLine + lines[i + 1].Trim() : "");
            // The verdict is green only when its line contains GOOD. Anything else, including a
            // report with no RESULT line, is red.
            _verdict.ForeColor = result.Contains("GOOD")
                ? Color.FromArgb(30, 130, 70)
                : Color.FromArgb(190, 40, 40);

            // auto-save to the Desktop
            try
            {
                // The file name joins the data center name with the current date and time to the
                // minute, so runs in different minutes get different files.
                string fn = string.Format("AdvantageCloud_ConnectionReport_{0}_{1:yyyyMMdd_HHmm}.txt", _tester.DataCenter, DateTime.Now);
                _reportPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), fn);
                File.WriteAllText(_reportPath, report);
                _status.Text = "Finished. Report saved to your Desktop: " + fn;
            }
            catch
            {
                // If writing fails, _reportPath stays null, which keeps the Open button disabled.
                _status.Text = "Finished.";
            }

            _start.Enabled = true;
            _dc.Enabled = true;
            _len.Enabled = true;
            _stop.Enabled = false;
            _save.Enabled = _copy.Enabled = true;
            _open.Enabled = _reportPath != null;
        }

        private void SaveReportAs()
        {
            using (SaveFileDialog d = new SaveFileDialog())
            {
                d.Filter = "Text file|*.txt";
                d.FileName = _reportPath != null ? Path.GetFileName(_reportPath) : "ConnectionReport.txt";
                if (d.ShowDialog(this) == DialogResult.OK)
                {
                    File.WriteAllText(d.FileName, _report);
                    // The saved copy becomes the file that the Open button shows.
                    _reportPath = d.FileName;
                    _open.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Returns null when the key or value is missing, when the value is not a string, or when
        /// reading fails.
        /// </summary>
        internal static string LoadSetting(string name)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\Torrivel\\AdvantageCloudConnectionTool"))
                    return k != null ? k.GetValue(name) as string : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Creates the key if it does not exist. Failures are ignored, so the setting is simply not
        /// remembered.
        /// </summary>
        internal static void SaveSetting(string name, string value)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\Torrivel\\AdvantageCloudConnectionTool"))
                    k.SetValue(name, value);
            }
            catch { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Asks any running test to stop before the window closes.
            if (_tester != null) _tester.Stop();
            base.OnFormClosing(e);
        }
    }
}
