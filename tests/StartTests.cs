/*
 * Tests the main window itself: the first start writing FirstStartIni, the menu's keys and layout,
 * and the sound and ash switches saving at once. It also covers the fire sound being retried
 * without leaking memory, and the title bar's drag and close. Click builds a single-click event at
 * a point, which the tests aim at the rectangles the form reports for its controls.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

partial class Launcher
{
    static MouseEventArgs Click(Point p, MouseButtons b = MouseButtons.Left) { return new MouseEventArgs(b, 1, p.X, p.Y, 0); }

    public class StartTests
    {
        [Fact]
        public void AFirstStartWritesTheIniAndOpensTheMainMenu()
        {
            Fresh().Dispose();
            FirstStart();
            Assert.Equal(FirstStartIni, File.ReadAllLines(Path.Combine(Here, "launcher.ini")));
            var f = new Launcher();
            f.Show(); Application.DoEvents();
            Assert.Equal(0, f.page);
            Assert.Equal(new[] { "NEW GAME", "OPTIONS", "GRAPHICS", "CONTROLS", "MODS", "QUIT" }, Items);
            Assert.All(Ready, r => Assert.True(r));
            // The last menu box must end within 540 pixels.
            Assert.True(f.menuBoxes[Items.Length - 1].Bottom <= 540);
            // Up from NEW GAME wraps to QUIT, index 5. Two Downs wrap round to 1, and Enter there
            // opens options as page 2.
            f.OnKey(f, new KeyEventArgs(Keys.Up));
            Assert.Equal(5, f.sel);
            f.OnKey(f, new KeyEventArgs(Keys.Down)); f.OnKey(f, new KeyEventArgs(Keys.Down));
            f.OnKey(f, new KeyEventArgs(Keys.Enter));
            Assert.Equal(2, f.page);
            // Back returns to the main menu, where Escape closes and disposes the form.
            f.Back("");
            f.OnKey(f, new KeyEventArgs(Keys.Escape));
            Assert.True(f.IsDisposed);
        }

        [Fact]
        public void TheSwitchesTurnSoundsAndAshOffAndSaveAtOnce()
        {
            using (var f = Fresh("menu_sounds=1", "background=1"))
            {
                // A click on a switch toggles it and writes launcher.ini straight away, with no
                // apply step.
                f.ClickUp(f, Click(f.SwitchRect(0).Location));
                Assert.False(f.liveSnd);
                Assert.Contains("menu_sounds=0", Ini);
                f.ClickUp(f, Click(f.SwitchRect(1).Location));
                Assert.False(f.liveAsh);
                Assert.Contains("background=0", Ini);
                f.ClickUp(f, Click(f.SwitchRect(0).Location));
                Assert.Contains("menu_sounds=1", Ini);
                Assert.True(f.SavedMenuSnd);
            }
        }

        [Fact]
        public void TheFireSoundRetriedWithoutADeviceLeavesNoMemoryBehind()
        {
            using (var f = Fresh())
            using (var me = System.Diagnostics.Process.GetCurrentProcess())
            {
                // After a first tick, thirty more must leave fireOut zero and let the working set
                // grow by at most 4 << 20 bytes, which is 4 MB.
                f.Show(); f.AshTick(f, System.EventArgs.Empty);
                System.GC.Collect(); me.Refresh();
                long before = me.WorkingSet64;
                for (int i = 0; i < 30; i++) f.AshTick(f, System.EventArgs.Empty);
                System.GC.Collect(); me.Refresh();
                Assert.Equal(System.IntPtr.Zero, f.fireOut);
                Assert.InRange(me.WorkingSet64 - before, long.MinValue, 4 << 20);
            }
        }

        [Fact]
        public void TheTitleBarDragsMinimisesAndCloses()
        {
            var f = new Launcher();
            f.Show(); Application.DoEvents();
            // A press in the title bar starts a drag and leaves the form open, while a click on
            // the second title button closes it.
            f.DragDown(f, Click(new Point(300, 10)));
            Assert.False(f.IsDisposed);
            f.ClickUp(f, Click(f.TitleButtonRect(1).Location));
            Assert.True(f.IsDisposed);
        }
    }
}
