using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace NekoSpec.Tests
{
    [Collection("sample machine")]
    public class AppTests
    {
        const string CopyText = "📋 人に送る文をコピー";

        static App Open()
        {
            var app = new App();
            app.Show();
            WaitLoaded(app);
            return app;
        }

        static void WaitLoaded(App app)
        {
            var sw = Stopwatch.StartNew();
            // Loading finishes while the message loop runs, so DoEvents is pumped every 10 ms;
            // after 20 s the assert below fails the test instead of letting it hang.
            while (!app.Loaded && sw.ElapsedMilliseconds < 20000) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(app.Loaded);
        }

        static Button Button(App app, string text)
        {
            // Looks only at grandchildren of the form, the controls inside its top-level
            // containers; Single fails if the caption matches none or several.
            return app.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<Button>().Single(b => b.Text == text);
        }

        static ListViewItem Item(App app, string name) { return app.lv.Items.Cast<ListViewItem>().Single(i => i.Text == name); }

        static void Raise(Control c, string method, EventArgs e)
        {
            // OnDoubleClick and OnKeyDown are protected members of Control, so reflection calls
            // them to raise the events without real input.
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { e });
        }

        /// <summary>
        /// Cuts the first line, which carries the report time, and keeps the CRLF; a text with no
        /// CRLF makes IndexOf return -1 and Substring throw.
        /// </summary>
        static string AfterFirstLine(string report) { return report.Substring(report.IndexOf("\r\n")); }

        [Fact]
        public void CopyPutsTheMaskedReportOnTheClipboard()
        {
            using (var app = Open())
            {
                Button(app, CopyText).PerformClick();
                string text = Clipboard.GetText();
                // The copy and this call stamp different moments, so only the text after the first
                // line is compared.
                Assert.Equal(AfterFirstLine(Logic.Report(app.rows, true, DateTime.Now)), AfterFirstLine(text));
                Assert.Contains("シリアル番号: PF******（", text);
                Assert.StartsWith("コピーしました（" + app.rows.Count + " 項目・シリアル番号は伏せています）", app.status.Text);
            }
        }

        [Fact]
        public void TickingShowsSecretsInTheListAndTheReport()
        {
            using (var app = Open())
            {
                app.showSecret.Checked = true;
                Assert.Equal("PF3KQ7ZB", Item(app, "シリアル番号").SubItems[1].Text);
                Button(app, CopyText).PerformClick();
                Assert.Contains("シリアル番号: PF3KQ7ZB（", Clipboard.GetText());
                app.showSecret.Checked = false;
                Assert.Equal("PF******", Item(app, "シリアル番号").SubItems[1].Text);
            }
        }

        [Fact]
        public void ReloadReadsTheChangedMachineWithButtonsDisabledMeanwhile()
        {
            string sample = File.ReadAllText(Path.Combine(SampleMachine.Bin, "machine.txt"));
            // The app opens before With, so its first load reads machine.txt beside the program;
            // only the reload sees the copy whose model was changed.
            using (var app = Open())
                SampleMachine.With(sample.Replace("Model=20X100GBJP", "Model=20X100GCJP"), () =>
                {
                    var buttons = new[] { Button(app, CopyText), Button(app, "💾 テキストで保存"), Button(app, "↻ 読み直す") };
                    buttons[2].PerformClick();
                    // Checked right after the click, this expects the reload to keep the buttons
                    // disabled until loading completes.
                    Assert.All(buttons, b => Assert.False(b.Enabled));
                    WaitLoaded(app);
                    Assert.All(buttons, b => Assert.True(b.Enabled));
                    Assert.Equal("20X100GCJP", Item(app, "型番").SubItems[1].Text);
                });
        }

        [Fact]
        public void SearchKeepsMatchingRowsAndOnlyTheirGroups()
        {
            using (var app = Open())
            {
                // The full-width space splits the search into two words, and only one row is
                // expected to hold both.
                app.find.Text = "メモリ　枚目";
                Assert.Equal(new[] { "　1枚目" }, app.lv.Items.Cast<ListViewItem>().Select(i => i.Text));
                Assert.Single(app.lv.Groups);
                app.find.Text = "";
                Assert.Equal(app.rows.Count, app.lv.Items.Count);
            }
        }

        [Fact]
        public void DoubleClickCopiesTheValueAndCtrlCTheRowsAsShown()
        {
            using (var app = Open())
            {
                Item(app, "型番").Selected = true;
                Raise(app.lv, "OnDoubleClick", EventArgs.Empty);
                Assert.Equal("20X100GBJP", Clipboard.GetText());
                Assert.StartsWith("「型番」をコピーしました", app.status.Text);
                Item(app, "シリアル番号").Selected = true;
                Raise(app.lv, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.C));
                // The first item stays selected when the second is selected, so Ctrl+C copies both
                // rows as Name: Value lines, with the serial as masked in the list.
                Assert.Equal("型番: 20X100GBJP\r\nシリアル番号: PF******", Clipboard.GetText());
                Assert.Equal("2 行をコピーしました", app.status.Text);
            }
        }
    }
}
