/*
 * Drives the real MainForm on the test thread. One test checks that the data-center drop-down
 * lists a placeholder followed by the first entry of each Config.DataCenters row, and that a value
 * stored with SaveSetting is preselected by a newly built form. The other test starts a one-minute
 * test, stops it once live latency appears, and checks the report saved to the desktop and its
 * clipboard copy. Controls are found by walking the control tree and matching an item or a text
 * prefix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ACT.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Returns the first combo box anywhere under f whose items include item; First throws if
        /// no combo box matches.
        /// </summary>
        static ComboBox Box(Control f, string item)
        {
            return Descendants(f).OfType<ComboBox>().First(c => c.Items.Contains(item));
        }

        /// <summary>
        /// Walks the tree depth first, yielding each control before its own children, so nested
        /// panels are searched too.
        /// </summary>
        static IEnumerable<Control> Descendants(Control c)
        {
            foreach (Control child in c.Controls)
            {
                yield return child;
                foreach (Control d in Descendants(child))
                    yield return d;
            }
        }

        static T Find<T>(Control f, string text) where T : Control
        {
            return Descendants(f).OfType<T>().First(c => c.Text.StartsWith(text));
        }

        /// <summary>
        /// Processes pending window messages every 20 ms until done returns true, so the form's
        /// handlers run on this thread; fails the test after 3 minutes.
        /// </summary>
        static void PumpUntil(Func<bool> done)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(sw.Elapsed.TotalMinutes < 3, "timed out");
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        [Fact]
        public void ListsTheDataCentersAndRemembersTheLastOne()
        {
            using (var f = new MainForm())
            {
                var names = Box(f, "-- select --").Items.Cast<string>().ToArray();
                Assert.Equal(new[] { "-- select --" }.Concat(Config.DataCenters.Select(d => d[0])), names);
            }
            // Saved between the two forms so that only the second constructor can pick it up.
            MainForm.SaveSetting("DataCenter", "US-West-2b");
            using (var f = new MainForm())
                Assert.Equal("US-West-2b", Box(f, "-- select --").SelectedItem);
        }

        [Fact]
        public void AStoppedTestSavesAndCopiesItsReport()
        {
            TesterTests.RequireStandInNetwork();
            using (var f = new MainForm())
            {
                f.Show();
                Box(f, "-- select --").SelectedIndex = 1;
                Box(f, "1 minute").SelectedItem = "1 minute";
                Label status = Find<Label>(f, "Select your data center"), live = Find<Label>(f, "Live latency:");
                Find<Button>(f, "Start test").PerformClick();
                // Waiting for the first latency value means Stop is clicked while the test is
                // running, which is what puts the stopped note into the report.
                PumpUntil(() => live.Text != "Live latency: -");
                Find<Button>(f, "Stop").PerformClick();
                PumpUntil(() => status.Text.StartsWith("Finished"));

                Assert.NotEmpty(Descendants(f).OfType<ListView>().Single().Items);
                // The report file name is taken from the status text, from the prefix built with
                // the first data center's name to the end of the text.
                string fn = status.Text.Substring(status.Text.IndexOf("AdvantageCloud_ConnectionReport_" + Config.DataCenters[0][0] + "_"));
                string report = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), fn));
                Assert.Contains("NOTE: the test was stopped before it finished.", report);
                Find<Button>(f, "Copy report").PerformClick();
                Assert.Equal(report, Clipboard.GetText());
            }
        }
    }
}
