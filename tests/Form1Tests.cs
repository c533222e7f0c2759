/*
 * Drives the real Form1 window end to end. Each test resets the shared test folder, appends
 * scanner messages to logs/scanner.log, opens the form, and acts on it through private controls
 * reached by reflection. It then checks the text written to position.txt and what the labels show.
 * Run closes the form even when an assertion inside fails, and returns the closed form so a test
 * can inspect its timers and hook afterwards. Checks that depend on a later timed pass use
 * WaitFor, which keeps the window's message loop running while it polls.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static VNAExtractor.Tests.TestFolder;

namespace VNAExtractor.Tests
{
    public class Form1Tests
    {
        /// <summary>
        /// PerformClick raises the button's Click handler synchronously, so its effects can be
        /// asserted straight after the call.
        /// </summary>
        private static void Click(Form1 form, string button) => Get<Button>(form, button).PerformClick();

        private static string Text(Form1 form, string label) => Get<Label>(form, label).Text;

        /// <summary>
        /// The finally keeps a failed assertion from leaving a TopMost window open during the next
        /// test. The form is returned only after Close, so callers see its closed state.
        /// </summary>
        private static Form1 Run(Action<Form1> use)
        {
            var form = Open();
            try
            {
                use(form);
            }
            finally
            {
                form.Close();
            }
            return form;
        }

        [Fact]
        public void StartWritesTheNewestPositionAndEachPassPicksUpNewerMessages()
        {
            Reset();
            // The messages are appended out of time order. The expected R;12;034;06 shows that the
            // newest timestamp wins, not the last line in the file.
            Log(Rack("09:05:00", "12;034;06"), Rack("09:00:00", "12;034;05"));
            Run(form =>
            {
                Assert.True(form.TopMost);
                Assert.Equal("VNA Extractor v1.9", form.Text);
                // The window's right edge must sit exactly on the right edge of the screen's
                // working area.
                Assert.Equal(Screen.FromControl(form).WorkingArea.Right, form.Right);
                Assert.Equal("R;12;034;06", ReadOutput());

                // This message is added after the form is open and no button is clicked, so only a
                // timed pass can pick it up. The spaces inside the place come out trimmed, as
                // R;14;001;02.
                Log(Rack("09:10:00", "14; 001; 02"));
                Assert.True(WaitFor(() => ReadOutput() == "R;14;001;02"));
                Assert.True(WaitFor(() => Text(form, "lblFormattedPosition") == "14-001-02"));
                Assert.Equal("Rack", Text(form, "lblPrefixName"));
                Assert.Equal(Color.Blue, Get<Label>(form, "lblPrefixName").ForeColor);
                Assert.StartsWith("Last Updated: 20", Text(form, "lblLatestTimestamp"));
            });
        }

        [Fact]
        public void ProcessNowTakesANewerMessageAtOnce()
        {
            Reset();
            Log(Rack("09:00:00", "12;034;05"));
            Run(form =>
            {
                Log(Rack("09:01:00", "12;034;07"));
                // The click processes at once, so the newer 09:01:00 message is asserted without
                // WaitFor.
                Click(form, "btnProcess");
                Assert.Equal("R;12;034;07", ReadOutput());
                Assert.Equal("12-034-07", Text(form, "lblFormattedPosition"));
                Assert.Equal("File: scanner.log", Text(form, "lblCurrentFile"));
            });
        }

        [Fact]
        public void ResendWritesThePositionAgainAndShowsItForTwoSeconds()
        {
            Reset();
            Log(Rack("09:00:00", "12;034;05"));
            Run(form =>
            {
                // Deleting the output first proves the resend writes the file again instead of
                // leaving the earlier write in place.
                File.Delete(Output);
                Click(form, "btnResendPosition");
                Assert.Equal("R;12;034;05", ReadOutput());
                var notice = Get<Label>(form, "lblF5Status");
                Assert.True(notice.Visible);
                Assert.Equal("Position written!", notice.Text);
                // The 3000 ms bound leaves a margin over the two-second display, so the notice has
                // to hide on its own.
                Assert.True(WaitFor(() => !notice.Visible, 3000));
            });
        }

        [Fact]
        public void ShowLogListsEveryMessageNewestFirstAndHideLogFoldsItAway()
        {
            Reset();
            Log(Rack("09:05:00", "12;034;06"), Rack("09:00:00", "12;034;05"),
                Message("09:07:00", "<DataOut dds=\"A1\"><FMT02><PUFFER>PUF</PUFFER></FMT02></DataOut>"));
            Run(form =>
            {
                var list = Get<ListView>(form, "lstAllPositions");
                Click(form, "btnToggleLog");
                Assert.True(list.Visible);
                Assert.Equal(800, form.Width);
                Assert.Equal("▲ Hide Log", Get<Button>(form, "btnToggleLog").Text);
                // Three entries are expected: both rack messages and the buffer message. The count
                // is waited on rather than asserted at once.
                Assert.True(WaitFor(() => list.Items.Count == 3));
                Assert.Equal(new[] { "2026-12-18 09:07:00", "2026-12-18 09:05:00", "2026-12-18 09:00:00" },
                    list.Items.Cast<ListViewItem>().Select(i => i.Text));
                // The columns are timestamp, result, format, dds type and source values. The
                // buffer result stays B;PUF in the list, while the buffer test below shows the
                // output file getting the aisle form.
                Assert.Equal(new[] { "2026-12-18 09:07:00", "B;PUF", "FMT02", "A1", "PUFFER=PUF" },
                    list.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));

                Click(form, "btnToggleLog");
                Assert.False(list.Visible);
                // Folding the log shrinks the window back from 800 to under 400 pixels wide.
                Assert.True(form.Width < 400);
                Assert.Equal("▼ Show Log", Get<Button>(form, "btnToggleLog").Text);
            });
        }

        [Fact]
        public void CountdownCountsDownToTheNextPass()
        {
            Reset();
            Log(Rack("09:00:00", "12;034;05"));
            Run(form =>
            {
                // The test settings use CheckInterval 3000. The countdown is expected to pass 2
                // and then 1 seconds, and the 1500 ms bound on the second step means it must tick
                // about once a second.
                Assert.True(WaitFor(() => Text(form, "lblNextCheck") == "Next check in: 2 seconds"));
                Assert.True(WaitFor(() => Text(form, "lblNextCheck") == "Next check in: 1 seconds", 1500));
            });
        }

        [Fact]
        public void AMissingFolderOrAFolderWithoutLogFilesShowsAsStatus()
        {
            Reset();
            // After Reset the folder is empty, so a non-recursive delete is enough.
            Directory.Delete(Logs);
            Run(form =>
            {
                Click(form, "btnProcess");
                Assert.Contains("Directory not found", Text(form, "lblCurrentFile"));

                Directory.CreateDirectory(Logs);
                Click(form, "btnProcess");
                Assert.Contains("No .log files found.", Text(form, "lblCurrentFile"));
                // Neither the missing folder nor the empty one writes an output file.
                Assert.Null(ReadOutput());
            });
        }

        [Fact]
        public void ABufferMessageIsWrittenInTheAisleOfTheRackBeforeIt()
        {
            Reset();
            Log(Rack("09:00:00", "12;034;05"),
                Message("09:01:00", "<DataOut dds=\"A1\"><FMT02><PUFFER>PUF</PUFFER></FMT02></DataOut>"));
            Run(form =>
            {
                // The buffer message at 09:01 is the newest. The rack 12;034;05 before it supplies
                // aisle 12, giving B;12;000;00 from the first pass at startup.
                Assert.Equal("B;12;000;00", ReadOutput());
                Click(form, "btnProcess");
                Assert.Equal("Buffer", Text(form, "lblPrefixName"));
                Assert.Equal(Color.DarkOrange, Get<Label>(form, "lblPrefixName").ForeColor);
                Assert.Equal("12-000-00", Text(form, "lblFormattedPosition"));
                Assert.Equal("B;12;000;00", ReadOutput());
            });
        }

        [Fact]
        public void F5OrArrowDownAnywhereWritesThePositionAgainUntilTheWindowCloses()
        {
            Reset();
            Log(Rack("09:00:00", "12;034;05"));
            var closed = Run(form =>
            {
                foreach (var key in new[] { "F5", "Down" })
                {
                    File.Delete(Output);
                    // xdotool sends system-level key presses that the form's global keyboard hook
                    // has to catch. The 5000 ms bound allows for the external process.
                    Process.Start("xdotool", "key " + key)!.WaitForExit();
                    Assert.True(WaitFor(() => ReadOutput() == "R;12;034;05", 5000), key);
                    Assert.True(Get<Label>(form, "lblF5Status").Visible);
                }
            });
            // After closing, both timers must be stopped and the hook's private hookId must be
            // back to IntPtr.Zero.
            Assert.False(Get<Timer>(closed, "timer").Enabled);
            Assert.False(Get<Timer>(closed, "updateTimer").Enabled);
            var hook = Get<GlobalKeyboardHook>(closed, "globalKeyboardHook");
            Assert.Equal(IntPtr.Zero, typeof(GlobalKeyboardHook).GetField("hookId", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(hook));
        }
    }
}
