using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ACT.Tests
{
    public class MainFormTests
    {
        internal static ComboBox DataCenterBox(MainForm f)
        {
            return Descendants(f).OfType<ComboBox>().First(c => c.Items.Contains("-- select --"));
        }

        internal static System.Collections.Generic.IEnumerable<Control> Descendants(Control c)
        {
            foreach (Control child in c.Controls)
            {
                yield return child;
                foreach (Control d in Descendants(child))
                    yield return d;
            }
        }

        [Fact]
        public void ListsTheDataCentersAndRemembersTheLastOne()
        {
            using (var f = new MainForm())
            {
                var names = DataCenterBox(f).Items.Cast<string>().ToArray();
                Assert.Equal(new[] { "-- select --" }.Concat(Config.DataCenters.Select(d => d[0])), names);
            }
            MainForm.SaveSetting("DataCenter", "US-West-2b");
            using (var f = new MainForm())
                Assert.Equal("US-West-2b", DataCenterBox(f).SelectedItem);
        }
    }
}
