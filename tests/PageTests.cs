/*
 * Tests the small pages reached from the main menu: options, speed tests, debug, mods and
 * controls. Each test opens a page with Choose, then changes rows with ChooseSmall or keys. It
 * applies through ApplyRow and checks launcher.ini or settings.ini, the page and selection it
 * returns to, and the values read back on reopening. The last two tests cover fallbacks for bad
 * saved values, the wrapping of stepped values, and apply or back leaving the ini as it was.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

partial class Launcher
{
    public class PageTests
    {
        static string Settings { get { return Path.Combine(Here, "settings.ini"); } }

        [Fact]
        public void OptionsSaveTheDisplayAndTheVolumesKeepingTheGameSettings()
        {
            using (var f = Fresh())
            {
                // settings.ini holds game settings such as lang=it, and that line must survive the
                // save.
                File.WriteAllLines(Settings, new[] { "lang=it", "bgm=7" });
                f.Choose(1);
                Assert.Equal(2, f.page);
                // A missing se line gives 5, and a missing display line gives a window.
                Assert.True(!f.full && f.bgmVol == 7 && f.seVol == 5 && f.smooth);
                // Row 0 switches to full screen, Right on row 1 raises BGM from 7 to 8, and Enter
                // on row 3 turns smooth audio off.
                f.ChooseSmall(0);
                f.sel = 1; f.OnSmallKey(new KeyEventArgs(Keys.Right));
                f.sel = 3; f.OnSmallKey(new KeyEventArgs(Keys.Enter));
                f.ChooseSmall(f.ApplyRow);
                Assert.Equal("OPTIONS SAVED  ·  USED FROM THE NEXT PLAY", f.message);
                Assert.True(f.page == 0 && f.sel == 1);
                // settings.ini keeps its order and its other lines, updates bgm and appends se.
                // The display and smooth audio go to launcher.ini instead.
                Assert.Equal(new[] { "lang=it", "bgm=8", "se=5" }, File.ReadAllLines(Settings));
                Assert.Contains("display=fullscreen", Ini);
                Assert.Contains("smoothaudio=0", Ini);
                f.Choose(1);
                Assert.True(f.full && f.bgmVol == 8 && !f.smooth && !f.SmallChanged);
            }
        }

        [Fact]
        public void SpeedTestsOpenFromOptionsAndGoBackThere()
        {
            using (var f = Fresh())
            {
                f.Choose(1);
                // Options row 4 opens the speed tests as page 7, and applying returns to options
                // with row 4 selected.
                f.ChooseSmall(4);
                Assert.Equal(7, f.page);
                Assert.True(f.vu1Eng == 1 && !f.timings && f.upFix == 6);
                // Rows 0 to 2 move vu1engine from 1 to confronto, turn timings on and take
                // upscalefix from 6 to 0.
                f.ChooseSmall(0); f.ChooseSmall(1); f.ChooseSmall(2);
                f.ChooseSmall(f.ApplyRow);
                Assert.True(f.page == 2 && f.sel == 4);
                Assert.StartsWith("SPEED TESTS SAVED", f.message);
                Assert.Contains("vu1engine=confronto", Ini);
                Assert.Contains("timings=1", Ini);
                Assert.Contains("upscalefix=0", Ini);
            }
        }

        [Fact]
        public void DebugOpensWithCtrlDOrFromOptionsAndSavesEachFlagUnderItsOwnKey()
        {
            using (var f = Fresh())
            {
                // Ctrl+D opens debug from the main menu and shows DebugWarning.
                f.OnKey(f, new KeyEventArgs(Keys.Control | Keys.D));
                Assert.Equal(5, f.page);
                Assert.Equal(DebugWarning, f.message);
                // Each flag is saved under its own key and read back through SavedDbg. DebugCheats
                // joins the cheat names of the set flags with commas.
                f.ChooseSmall(DFreecam); f.ChooseSmall(0); f.ChooseSmall(4);
                f.ChooseSmall(f.ApplyRow);
                Assert.True(f.page == 0);
                Assert.StartsWith("DEBUG SAVED", f.message);
                Assert.Equal(new[] { true, false, false, false, true, false, true, false, false, false }, Enumerable.Range(0, 10).Select(f.SavedDbg));
                Assert.True(f.SavedDbgFreecam && !f.SavedDbgPanel && f.DebugOn);
                Assert.Equal("modding,regions", f.DebugCheats());

                // When reached from options row 5, debug shows the saved freecam flag, and Escape
                // returns to options rather than to the main menu.
                f.Choose(1); f.ChooseSmall(5);
                Assert.True(f.page == 5 && f.dbg[DFreecam]);
                f.OnSmallKey(new KeyEventArgs(Keys.Escape));
                Assert.True(f.page == 2 && f.sel == 5);
            }
        }

        [Fact]
        public void ModsSaveTheirSwitches()
        {
            using (var f = Fresh())
            {
                f.Choose(4);
                // Defaults: mods on, ReShade and texture dumping off. Left on row 0 turns mods off
                // and row 2 turns dumping on.
                Assert.True(f.page == 3 && f.mods && !f.reshade && !f.texDump);
                f.OnSmallKey(new KeyEventArgs(Keys.Left));
                f.ChooseSmall(2);
                f.ChooseSmall(f.ApplyRow);
                Assert.True(f.page == 0 && f.sel == 4);
                Assert.StartsWith("MODS SAVED", f.message);
                Assert.Contains("mods=0", Ini);
                Assert.Contains("texdump=1", Ini);
                f.Choose(4);
                Assert.True(!f.mods && f.texDump);
            }
        }

        [Fact]
        public void ControlsSaveTheirValuesAndOpenTheMaps()
        {
            using (var f = Fresh())
            {
                // CONTROLS opens page 4 with ControlsNote as its message, and rows 0 and 1 of this
                // page open the maps.
                f.Choose(3);
                Assert.Equal(4, f.page);
                Assert.Equal(ControlsNote, f.message);
                Assert.True(f.mouseLook && f.mouseSpeed == 5 && f.toggleBtn == 0);
                f.ChooseSmall(2); f.ChooseSmall(5);
                // toggleDir sets the direction in which ChooseSmall steps a value. With -1, row 8
                // wraps the toggle button from 0 to the last of ToggleNames, shown as R2. It is
                // reset to 1 so that later steps go forward.
                f.toggleDir = -1; f.ChooseSmall(8); f.toggleDir = 1;
                f.ChooseSmall(f.ApplyRow);
                Assert.True(f.page == 0 && f.sel == 3);
                Assert.StartsWith("CONTROLS SAVED", f.message);
                f.Choose(3);
                Assert.True(f.swap && !f.mouseLook && f.toggleBtn == ToggleNames.Length - 1);
                Assert.Equal("R2", f.ToggleLabel(f.toggleBtn));
                f.ChooseSmall(1);
                Assert.True(f.page == 6 && f.mapPad);
            }
        }

        [Fact]
        public void SavedValuesFallBackAndSteppedValuesWrap()
        {
            // Out-of-range numbers fall back: mouse speed 11 gives 5, toggle 99 gives 0 and
            // upscalefix -1 gives 6. An empty mouse_look gives true, vu1engine=nostro reads as 0
            // and display=full as full screen.
            using (var f = Fresh("mouse_speed=11", "toggle=99", "mouse_look=", "vu1engine=nostro", "upscalefix=-1", "display=full"))
            {
                Assert.Equal(new object[] { 5, 0, true, 0, 6, true, true },
                    new object[] { f.SavedMouseSpeed, f.SavedToggle, f.SavedMouseLook, f.SavedVu1, f.SavedUpFix, f.SavedFull, f.SavedSmooth });
                f.Choose(1);
                // Stepped values wrap at their ends: BGM 10 forward becomes 0 and mouse speed 10
                // forward becomes 1, while SE steps back from 5 to 4.
                f.bgmVol = 10; f.ChooseSmall(1);
                f.toggleDir = -1; f.ChooseSmall(2); f.toggleDir = 1;
                Assert.True(f.bgmVol == 0 && f.seVol == 4);
                f.Choose(3);
                f.mouseSpeed = 10; f.ChooseSmall(6);
                Assert.Equal(1, f.mouseSpeed);
            }
        }

        [Fact]
        public void ApplyWithNothingChangedWritesNothingAndBackSaysNotSaved()
        {
            // Applying with nothing changed returns to the menu with no message and leaves
            // launcher.ini as written. ApplyRow + 1 is the back row, and after a change it reports
            // NOT SAVED without writing.
            using (var f = Fresh("mods=1"))
            {
                f.Choose(4);
                f.ChooseSmall(f.ApplyRow);
                Assert.True(f.page == 0 && f.message == "");
                Assert.Equal("mods=1" + Environment.NewLine, Ini);
                f.Choose(4); f.ChooseSmall(1); f.ChooseSmall(f.ApplyRow + 1);
                Assert.StartsWith("NOT SAVED", f.message);
                Assert.Equal("mods=1" + Environment.NewLine, Ini);
            }
        }
    }
}
