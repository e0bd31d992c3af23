/*
 * Tests the graphics page: opening it from the main menu, stepping its rows, and leaving with or
 * without saving. It also covers how missing or invalid launcher.ini values fall back to defaults.
 * Finally it checks how the renderer row cycles the GPU APIs and the processor renderer, and that
 * the GPU is not used when sor-gs.dll is absent.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

partial class Launcher
{
    public class GraphicsTests
    {
        [Fact]
        public void GraphicsShowsStepsSavesAndLeaves()
        {
            using (var f = Fresh(FirstStartIni))
            {
                // Choose(2) is GRAPHICS and opens page 1. The asserted values are those that
                // FirstStartIni yields.
                f.Choose(2);
                Assert.Equal(1, f.page);
                Assert.True(f.useGpu && f.api == 1 && f.scale == 3 && f.nopost && f.fov == 100);
                // Right on the first row moves api from 1 to 2, and ChooseGraphics(1, -1) steps
                // the second row down, so scale goes from 3 to 2.
                f.OnGraphicsKey(new KeyEventArgs(Keys.Right));
                f.ChooseGraphics(1, -1);
                Assert.Equal(2, f.api);
                Assert.Equal(2, f.scale);
                string before = Ini;
                // Escape after changes must leave launcher.ini untouched. It returns to the main
                // menu with the selection back on GRAPHICS, index 2.
                f.OnGraphicsKey(new KeyEventArgs(Keys.Escape));
                Assert.StartsWith("NOT SAVED", f.message);
                Assert.Equal(before, Ini);
                Assert.Equal(0, f.page);
                Assert.Equal(2, f.sel);

                f.OpenGraphics();
                Assert.Equal(1, f.api);
                Assert.False(f.Changed);
                // Step(row, direction) changes one row. Row 0 moves api from 1 to 2, row 9 moves
                // fov from 100 to 110 and row 5 moves the frame rate from 60 to 50. ChooseGraphics
                // on row 10 then saves.
                f.Step(0, 1); f.Step(9, 1); f.Step(5, 1);
                f.ChooseGraphics(10, 1);
                Assert.Equal("GRAPHICS SAVED  ·  USED FROM THE NEXT PLAY", f.message);
                Assert.Contains("api=2", Ini);
                Assert.Contains("fov=110", Ini);
                Assert.Contains("framerate=50", Ini);
                f.OpenGraphics();
                Assert.True(f.api == 2 && f.fov == 110 && !f.hz60 && !f.Changed);
            }
        }

        [Fact]
        public void UnsetOrInvalidValuesGiveTheShippedDefaults()
        {
            // Every value here is unusable. The expected results follow the order of the object
            // array: for example, sharpness=5 gives 0, fov=105 gives 100 and screen=5:4 gives wide
            // 1.
            using (var f = Fresh("api=9", "scale=7x", "framerate=x", "vsync=", "sharpness=5", "antialiasing=msaa", "fov=105", "screen=5:4", "osd=yes"))
            {
                f.OpenGraphics();
                Assert.Equal(new object[] { 2, 4, true, true, 0, false, 100, 1, false, true, true },
                    new object[] { f.api, f.scale, f.hz60, f.vsync, f.sharp, f.fxaa, f.fov, f.wide, f.showOsd, f.vignette, f.nopost });
            }
            // Valid values are kept: screen=21:9 gives wide 1, sharpness=2 stays 2, and the 0
            // switches turn vsync, vignette and nopost off.
            using (var f = Fresh("graphics=cpu", "screen=21:9", "sharpness=2", "antialiasing=fxaa", "vsync=0", "vignette=0", "nopost=0"))
            {
                f.OpenGraphics();
                Assert.Equal(new object[] { false, 1, 2, true, false, false, false },
                    new object[] { f.useGpu, f.wide, f.sharp, f.fxaa, f.vsync, f.vignette, f.nopost });
            }
        }

        [Fact]
        public void TheRendererCyclesTheApisAndTheProcessorOnlyWithTheVideoCardFile()
        {
            // From api 3, one step forward leaves the video card for the processor, and the next
            // step comes back at api 1. Two steps back from there pass the processor again and
            // return to api 3.
            using (var f = Fresh("api=3"))
            {
                f.OpenGraphics();
                f.Step(0, 1);
                Assert.False(f.useGpu);
                f.Step(0, 1);
                Assert.True(f.useGpu && f.api == 1);
                f.Step(0, -1); f.Step(0, -1);
                Assert.True(f.useGpu && f.api == 3);
            }
            string gs = Path.Combine(Here, "sor-gs.dll");
            // Without the DLL, graphics=gpu is overridden to the processor with a message naming
            // SOR-GS.DLL, and stepping the renderer must not turn the GPU back on. The finally
            // block puts the file back for later tests.
            File.Move(gs, gs + ".away");
            try
            {
                using (var f = Fresh("graphics=gpu"))
                {
                    f.OpenGraphics();
                    Assert.False(f.useGpu);
                    Assert.Contains("SOR-GS.DLL", f.message);
                    f.Step(0, 1); f.Step(1, 1); f.Step(4, 1);
                    Assert.True(!f.useGpu && f.scale == 4 && f.wide == 0);
                    // Row 4 steps the wide value, which was 0 after the earlier step and becomes 1
                    // again.
                    f.Step(4, 1);
                    Assert.Equal(1, f.wide);
                }
            }
            finally { File.Move(gs + ".away", gs); }
        }
    }
}
