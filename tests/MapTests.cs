/*
 * Tests the map page (page 6) for both the keyboard and the controller. It covers scrolling the
 * list, binding mouse buttons and the wheel, capturing keys from raw key-down lParam values, and
 * warning about then swapping clashing bindings. It also checks saving to key_ and pad_ lines, and
 * the text passed to the game, which holds only bindings that differ from the defaults.
 */
using System.Windows.Forms;
using Xunit;

partial class Launcher
{
    public class MapTests
    {
        // WM_KEYDOWN's lParam as Windows sends it for a fresh press of a set-1 scancode.
        static long Press(int scancode) { return 1 | (scancode & 0xFF) << 16 | (scancode > 0xFF ? 1 << 24 : 0); }

        [Fact]
        public void TheKeyboardBindsMouseButtonsAndTheWheelAndKeepsThemSaved()
        {
            using (var f = Fresh())
            {
                // Choose(3) opens CONTROLS, and its first small row opens the keyboard map, which
                // has 24 actions.
                f.Choose(3); f.ChooseSmall(0);
                Assert.True(f.page == 6 && !f.mapPad && f.MapCount == 24);
                // Twenty-three moves down reach the last action and scroll the list to its end,
                // MapNames.Length - MapVisible.
                for (int i = 0; i < 23; i++) f.MapMove(1);
                Assert.Equal(MapNames.Length - MapVisible, f.mapScroll);
                // ChooseMap takes a row of the visible window, so row 0 under this scroll is
                // action 17. That is where the XButton1 click is stored, and it is saved as
                // key_LSTICK_DOWN.
                f.MapMove(-1); f.ChooseMap(0);
                Assert.True(f.MouseAssigns(new MouseEventArgs(MouseButtons.XButton1, 1, 200, 200, 0)));
                f.mapScroll = 0; f.ChooseMap(1);
                Assert.True(f.WheelAssigns(new MouseEventArgs(MouseButtons.None, 0, 200, 200, -120)));
                Assert.Equal("MOUSE_X1", f.mapKeys[17]);
                Assert.Equal("WHEEL_DOWN", f.mapKeys[1]);
                // Row 8 saves, row 7 resets to KeyStart and row 9 leaves without saving. Only the
                // two changed keys are written, so key_CROSS stays absent.
                f.ChooseMap(8);
                Assert.Equal("KEYBOARD SAVED  ·  USED FROM THE NEXT PLAY", f.message);
                Assert.True(f.page == 4 && f.keysChanged == 2);
                Assert.Contains("key_CIRCLE=WHEEL_DOWN", Ini);
                Assert.Contains("key_LSTICK_DOWN=MOUSE_X1", Ini);
                Assert.DoesNotContain("key_CROSS", Ini);
            }
            // A new Launcher over the same folder reads the saved binding back, and the wheel
            // binding is shown as SCROLL DOWN.
            using (var f = new Launcher())
            {
                f.OpenMap(false);
                Assert.Equal("WHEEL_DOWN", f.mapKeys[1]);
                Assert.Equal("SCROLL DOWN", f.MapValueLabel(1));
                f.ChooseMap(7);
                Assert.Equal(KeyStart, f.mapKeys);
                f.ChooseMap(9);
                Assert.StartsWith("NOT SAVED", f.message);
            }
        }

        [Fact]
        public void TheControllerCyclesButtonsWithoutAPadAndSavesThem()
        {
            using (var f = Fresh())
            {
                // The second small row opens the controller map. With no pad attached, the page
                // still opens and shows a notice.
                f.Choose(3); f.ChooseSmall(1);
                Assert.True(f.page == 6 && f.mapPad && f.MapCount == PadActions);
                Assert.StartsWith("NO CONTROLLER FOUND", f.message);
                // Right on CROSS cycles it to B, and CIRCLE, which held B, takes A instead, so no
                // button is bound twice.
                f.OnMapKey(new KeyEventArgs(Keys.Right));
                Assert.Equal(new[] { "B", "A" }, new[] { f.mapPads[0], f.mapPads[1] });
                Assert.Equal("CROSS IS NOW B  ·  CIRCLE TOOK A", f.message);
                f.ChooseMap(8);
                Assert.StartsWith("CONTROLLER SAVED", f.message);
                Assert.Equal(1, f.sel);
                // MapEnv(true) lists the changed buttons as NAME=BUTTON pairs joined by
                // semicolons.
                Assert.Equal("CROSS=B;CIRCLE=A", f.MapEnv(true));
                f.OpenMap(true);
                Assert.Equal("B", f.mapPads[0]);
            }
        }

        [Fact]
        public void CapturedKeysAreCleanedRefusedWarnedThenSwapped()
        {
            // CleanKeys(value, fallback): empty, unknown and refused names give the fallback, and
            // a list keeps only its first name, upper-cased. NONE, wheel names and side-specific
            // names are kept.
            Assert.Equal(new[] { "X", "Q", "NONE", "X", "X", "WHEEL_UP", "RIGHT_CONTROL" },
                new[] { CleanKeys("", "X"), CleanKeys(" q , w", "X"), CleanKeys("none", "X"), CleanKeys("F9", "X"), CleanKeys("BOGUS", "X"), CleanKeys("WHEEL_UP", "X"), CleanKeys("RIGHT_CONTROL", "X") });
            using (var f = Fresh())
            {
                f.OpenMap(false);
                f.ChooseMap(0);
                // F9 is refused for binding. The C press with bit 30 set (key already down, an
                // auto-repeat) is ignored, so the message does not change.
                f.CaptureKey(Keys.F9, Press(0x43));
                Assert.Equal(Refused("F9"), f.message);
                f.CaptureKey(Keys.C, Press(0x2E) | 1L << 30);
                Assert.Equal(Refused("F9"), f.message);
                // The first C press clashes with CIRCLE and only warns. Pressing it again swaps,
                // so CROSS gets C and CIRCLE gets CROSS's old SPACE.
                f.CaptureKey(Keys.C, Press(0x2E));
                Assert.StartsWith("C IS ALREADY USED BY CIRCLE", f.message);
                Assert.Equal("SPACE", f.mapKeys[0]);
                f.CaptureKey(Keys.C, Press(0x2E));
                Assert.Equal(new[] { "C", "SPACE" }, new[] { f.mapKeys[0], f.mapKeys[1] });
                f.ChooseMap(2);
                // Backspace ends the capture and keeps the binding J.
                f.CaptureKey(Keys.Back, Press(0x0E));
                Assert.True(f.capture < 0 && f.mapKeys[2] == "J");
                f.ChooseMap(2);
                // Press(0x11D) gives lParam 1 | 0x1D << 16 | 1 << 24, with the extended flag set.
                // Together with Keys.ControlKey this is stored as RIGHT_CONTROL. Delete on action
                // 3 then unbinds it as NONE.
                f.CaptureKey(Keys.ControlKey, Press(0x11D));
                Assert.Equal("RIGHT_CONTROL", f.mapKeys[2]);
                f.ChooseMap(3);
                f.CaptureKey(Keys.Delete, Press(0x153));
                Assert.Equal("NONE", f.mapKeys[3]);
            }
        }

        [Fact]
        public void APadButtonWarnsThenSwapsAndTheGameGetsOnlyChanges()
        {
            using (var f = Fresh("key_WALK=LEFT_CONTROL", "key_CROSS=SPACE", "pad_START=NONE"))
            {
                // Only bindings that differ from the defaults reach the game: key_CROSS=SPACE
                // matches the default SPACE and is dropped.
                Assert.Equal("WALK=LEFT_CONTROL", f.MapEnv(false));
                Assert.Equal("START=NONE", f.MapEnv(true));
                f.OpenMap(true);
                f.ChooseMap(0);
                // SetPad warns on a clash the first time and swaps on the second: CROSS gets Y,
                // and TRIANGLE at index 3 takes CROSS's A.
                f.SetPad("Y");
                Assert.StartsWith("Y IS ALREADY USED BY TRIANGLE", f.message);
                f.SetPad("Y");
                Assert.Equal(new[] { "Y", "A" }, new[] { f.mapPads[0], f.mapPads[3] });
                // The two pad tables must have the same length, and the entry at index 15 of
                // PadSdl is checked as 14.
                Assert.Equal(PadXInput.Length, PadSdl.Length);
                Assert.Equal(14, PadSdl[15]);
            }
        }
    }
}
