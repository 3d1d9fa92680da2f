/*
 * Tests the custom controls and dialogs by building them in code and driving them through public
 * properties or protected event hooks. Each test then reads back child controls to check layout
 * and text. Timer and focus checks need a running message loop, so Pump spins Application.DoEvents
 * for a fixed time. Modal dialogs are answered by a WinForms timer that finds the open form and
 * clicks a button, which lets the blocking Show call return.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Automation;
using Automation.Controls;
using Automation.Forms;
using Xunit;

namespace Tests
{
    public class ControlTests
    {
        /// <summary>
        /// Searches only the direct Controls collection, not nested children, and throws when no
        /// child of type T exists.
        /// </summary>
        static T Find<T>(Control parent) where T : Control
        {
            return parent.Controls.OfType<T>().First();
        }

        /// <summary>
        /// Processes window messages until the deadline, sleeping 5 ms per pass so timers and focus
        /// changes can run.
        /// </summary>
        static void Pump(int milliseconds)
        {
            var until = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < until) { Application.DoEvents(); System.Threading.Thread.Sleep(5); }
        }

        [Fact]
        public void TimeSpanBoxPicksTheLargestUnit()
        {
            var box = new TimeSpanBox();
            var unit = Find<ComboBox>(box);
            var number = Find<NumericUpDown>(box);
            // Each case gives a span, the expected number and the expected unit. For example, 90
            // minutes must read 1.5 Hours, not 90 Minutes, and Value must round-trip exactly.
            foreach (var c in new[] { Tuple.Create(TimeSpan.FromMinutes(90), 1.5m, "Hours"), Tuple.Create(TimeSpan.FromDays(2), 2m, "Days"), Tuple.Create(TimeSpan.FromMilliseconds(1500), 1.5m, "Seconds") })
            {
                box.Value = c.Item1;
                Assert.Equal(c.Item2, number.Value);
                Assert.Equal(c.Item3, unit.Text);
                Assert.Equal(c.Item1, box.Value);
            }
            // 7000001 seconds gives repeating fractions in minutes, hours and days (116666.683...,
            // 1944.444..., 81.018...), and the test expects Seconds with the whole number kept.
            box.Value = TimeSpan.FromSeconds(7000001);
            Assert.Equal("Seconds", unit.Text);
            Assert.Equal(7000001m, number.Value);
        }

        [Fact]
        public void TexturedProgressBarClampsAndFillsTheTrack()
        {
            // The braces are 10 px wide and the join is 20 px, so on a 220 px bar the track spans
            // the 200 px between the braces.
            var bar = new TexturedProgressBar { Size = new Size(220, 20), TextureLeftBrace = new Bitmap(10, 20), TextureRightBrace = new Bitmap(10, 20), TextureJoin = new Bitmap(20, 20) };
            var pictures = bar.Controls.OfType<PictureBox>().ToList();
            PictureBox track = pictures.Single(p => p.Name == "picBlank"), fill = pictures.Single(p => p.Name == "picBar"), join = pictures.Single(p => p.Name == "picJoin");
            // A value of 25 out of 100 on a 200 px track gives a 50 px fill starting at x=10. The
            // 20 px join is centred on the fill's right edge.
            bar.Value = 25;
            Assert.Equal(new Rectangle(10, 0, 200, 20), track.Bounds);
            Assert.Equal(50, fill.Width);
            Assert.Equal(10, fill.Left);
            Assert.Equal(fill.Right - 10, join.Left);
            // Out-of-range values are clamped: 150 reads back as 100 with the full 200 px fill,
            // and the join's right edge stops at the track's end.
            bar.Value = 150;
            Assert.Equal(100, bar.Value);
            Assert.Equal(200, fill.Width);
            Assert.Equal(track.Right - 20, join.Left);
            // -5 clamps to 0. The join then stops at the track's left edge instead of hanging 10
            // px before it.
            bar.Value = -5;
            Assert.Equal(0, bar.Value);
            Assert.Equal(track.Left, join.Left);
            // Raising the minimum above the current value pulls Value up to it, so 0 becomes 50.
            bar.MinimumValue = 50;
            Assert.Equal(50, bar.Value);
        }

        [Fact]
        public void WTimerTicksAndShowsTheRemainingTime()
        {
            using (var form = new Form())
            {
                var timer = new WTimer { Interval = TimeSpan.FromMilliseconds(300), Repeat = true };
                form.Controls.Add(timer);
                form.Show();
                int ticks = 0;
                timer.TimerTick += (s, e) => ticks++;
                timer.Start();
                Pump(1100);
                // A 300 ms repeating interval fits about three ticks into 1100 ms. The 2 to 4
                // range absorbs message-loop timing jitter.
                Assert.InRange(ticks, 2, 4);
                timer.Stop();
                int stopped = ticks;
                // No tick may arrive after Stop; this is checked over a further 500 ms.
                Pump(500);
                Assert.Equal(stopped, ticks);

                // A non-repeating 200 ms timer must fire exactly once within 900 ms and then
                // report itself disabled.
                timer.Repeat = false;
                timer.Interval = TimeSpan.FromMilliseconds(200);
                timer.Start();
                Pump(900);
                Assert.Equal(stopped + 1, ticks);
                Assert.False(timer.Enabled);

                var label = Find<Label>(timer);
                // A 61-minute interval shown after about 300 ms reads 01:00:5x.xx, so the label
                // shows the time remaining rather than the time elapsed.
                timer.DisplayPattern = "hh:mm:ss.ff";
                timer.Interval = TimeSpan.FromMinutes(61);
                timer.Start();
                Pump(300);
                Assert.Matches(@"^01:00:5\d\.\d\d$", label.Text);
                // A pattern change must show up while the timer runs, within 200 ms, and the
                // expected label text contains only digits, with no apostrophe.
                timer.DisplayPattern = "mmm'sss";
                Pump(200);
                Assert.Matches(@"^06\d36\d\d$", label.Text);
            }
        }

        /// <summary>
        /// Reaches the protected mouse handlers so hover and press states can be driven without a
        /// real mouse. Within ControlTests this name shadows System.Windows.Forms.Button, which is
        /// why Answer names the framework type in full.
        /// </summary>
        class Button : ImageButton
        {
            public void Act(string what)
            {
                var args = new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0);
                if (what == "enter") OnMouseEnter(EventArgs.Empty);
                if (what == "down") OnMouseDown(args);
                if (what == "up") OnMouseUp(args);
                if (what == "leave") OnMouseLeave(EventArgs.Empty);
            }
        }

        [Fact]
        public void ImageButtonFollowsTheMouse()
        {
            Image normal = new Bitmap(30, 10), over = new Bitmap(1, 1), down = new Bitmap(1, 1);
            var button = new Button { ImageNormal = normal, ImageMouseOver = over, ImageMouseDown = down };
            var raised = new List<string>();
            button.MouseEnter += (s, e) => raised.Add("enter");
            button.MouseDown += (s, e) => raised.Add("down");
            button.MouseUp += (s, e) => raised.Add("up");
            button.MouseLeave += (s, e) => raised.Add("leave");
            // The control takes its size from ImageNormal, here 30 by 10.
            Assert.Equal(new Size(30, 10), button.Size);
            Assert.Same(normal, button.Image);
            // Releasing the button goes back to the hover image, not the normal one, because the
            // pointer is still over it.
            foreach (var step in new[] { Tuple.Create("enter", over), Tuple.Create("down", down), Tuple.Create("up", over), Tuple.Create("leave", normal) })
            {
                button.Act(step.Item1);
                Assert.Same(step.Item2, button.Image);
            }
            // The overridden handlers must still raise the public events, in order.
            Assert.Equal(new[] { "enter", "down", "up", "leave" }, raised);
        }

        /// <summary>
        /// Exposes OnActivated so activation can be simulated without showing the overlay.
        /// </summary>
        class Overlay : Blackout
        {
            public void Activate() { OnActivated(EventArgs.Empty); }
        }

        [Fact]
        public void BlackoutHandsTheFocusToItsForm()
        {
            using (var master = new Form())
            using (var other = new Form())
            {
                master.Controls.Add(new TextBox());
                master.Show();
                other.Controls.Add(new TextBox());
                other.Show();
                other.Focus();
                Pump(100);
                Assert.False(master.ContainsFocus);
                // Activating the overlay must pass focus to the SlaveTo form. Once that form is
                // disposed, activating again must not throw and must leave focus on the other
                // form.
                var overlay = new Overlay { SlaveTo = master };
                overlay.Activate();
                Pump(100);
                Assert.True(master.ContainsFocus);
                other.Focus();
                master.Dispose();
                overlay.Activate();
                Pump(100);
                Assert.True(other.ContainsFocus);
            }
        }

        /// <summary>
        /// Arms a 50 ms timer before the modal Show call. Each tick polls until an InputBox is
        /// open, then stops the timer, types the text and clicks OK or Cancel.
        /// </summary>
        static string Answer(string typed, bool ok)
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var box = Application.OpenForms.OfType<InputBox>().FirstOrDefault();
                if (box == null) return;
                timer.Stop();
                Find<TextBox>(box).Text = typed;
                box.Controls.OfType<System.Windows.Forms.Button>().Single(b => b.Text == (ok ? "OK" : "Cancel")).PerformClick();
            };
            timer.Start();
            return InputBox.Show("Your name?", "Question");
        }

        [Fact]
        public void DialogsAndForms()
        {
            Assert.Equal("Ann", Answer("Ann", true));
            // Cancel must give an empty string even though text was typed.
            Assert.Equal("", Answer("Bob", false));

            var file = new FileBox { Filename = "a/b.txt" };
            Assert.Equal("a/b.txt", Find<TextBox>(file).Text);

            using (var progress = new ProgressForm { Message = "Working" })
            {
                progress.Show();
                progress.Value = 50;
                var bar = Find<TexturedProgressBar>(progress);
                var fill = bar.Controls.OfType<PictureBox>().Single(p => p.Name == "picBar");
                // The test expects half of the 300 px bar, 150 px, for a value of 50.
                Assert.Equal(bar.Width / 2, fill.Width);
                Assert.Equal("Working", Find<Label>(progress).Text);
            }
        }

        [Fact]
        public void AccessibleObjectsAndAddresses()
        {
            // Mono's AccessibleObject leaves every IAccessible member unimplemented, so only
            // MSAA's failure branch runs here: reads give null and writes are dropped.
            var msaa = new MSAA(new TextBox { Text = "hello" }.AccessibilityObject);
            Assert.Null(msaa.Name);
            Assert.Null(msaa.Value);
            msaa.Name = "Renamed";
            msaa.Value = "changed";

            // Parts are split at >. A bare number is an index and a quoted part is a name. A
            // quoted name followed by [n] becomes a name and index pair, and an unquoted word is
            // also read as a name.
            object[] address = MSAA.AddressFromString("3>\"OK\">\"Edit\"[1]>Pane");
            Assert.Equal(3, address[0]);
            Assert.Equal("OK", address[1]);
            Assert.Equal(new object[] { "Edit", 1 }, (object[])address[2]);
            Assert.Equal("Pane", address[3]);
            // Writing an address back quotes every name, so Pane gains quotes, yet parsing that
            // text gives the same array again. An empty address gives an empty string.
            Assert.Equal("3>\"OK\">\"Edit\"[1]>\"Pane\"", MSAA.AddressToString(address));
            Assert.Equal(address, MSAA.AddressFromString(MSAA.AddressToString(address)));
            Assert.Equal("", MSAA.AddressToString(new object[0]));
        }
    }
}
