/*
 * Tests the launcher's command-line modes. --sort-dumps is run both as a separate Launcher.exe
 * process and as a direct SortDumps call. --picture is given to Main in the same process for every
 * page and sub-mode. The dump tests build textures/SLES-52950/dumps and replacements after Fresh
 * has cleared the test folder, then check where each file ends up. The picture test only checks
 * that each output file starts with a PNG signature.
 */
using System.IO;
using System.Linq;
using Xunit;

partial class Launcher
{
    public class CommandLineTests
    {
        /// <summary>
        /// Both folders hang off the serial SLES-52950, the same serial the first test writes into
        /// launcher.ini.
        /// </summary>
        static string Dumps { get { return Path.Combine(Here, "textures", "SLES-52950", "dumps"); } }
        static string Pack { get { return Path.Combine(Here, "textures", "SLES-52950", "replacements"); } }

        [Fact]
        public void SortDumpsMovesEachDumpIntoItsPack()
        {
            // Fresh is disposed at once. It is only used to clear old folders and to write the
            // serial line for the child process, which runs in the same folder.
            Fresh("serial=SLES-52950").Dispose();
            Directory.CreateDirectory(Dumps);
            Directory.CreateDirectory(Pack);
            File.WriteAllText(Path.Combine(Dumps, "0A1B2C3D4E5F6071-00000000.png"), "new");
            File.WriteAllText(Path.Combine(Dumps, "font.dds"), "dds");
            File.WriteAllText(Path.Combine(Dumps, "notes.txt"), "stays");
            // The pack already holds a file of the same name, so the run must overwrite it with
            // the dump ("new" over "old"). notes.txt is neither png nor dds and is expected to
            // stay in dumps alone.
            File.WriteAllText(Path.Combine(Pack, "0A1B2C3D4E5F6071-00000000.png"), "old");
            Assert.Equal(0, Run(Path.Combine(Here, "Launcher.exe"), "--sort-dumps"));
            Assert.Equal("new", File.ReadAllText(Path.Combine(Pack, "0A1B2C3D4E5F6071-00000000.png")));
            Assert.True(File.Exists(Path.Combine(Pack, "font.dds")));
            Assert.Equal(new[] { Path.Combine(Dumps, "notes.txt") }, Directory.GetFiles(Dumps));
        }

        [Fact]
        public void SortDumpsWantsTheDumpsFolderAndTakesAnEmptyOne()
        {
            using (var f = Fresh())
            {
                // Right after Fresh there is no dumps folder, so SortDumps is expected to return
                // 1. Once an empty folder exists it returns 0, so an empty folder is not an error.
                Assert.Equal(1, f.SortDumps());
                Directory.CreateDirectory(Dumps);
                Assert.Equal(0, f.SortDumps());
            }
        }

        [Fact]
        public void PictureWritesEveryPageAndMode()
        {
            Fresh().Dispose();
            // Each array is the argument tail after --picture <png>: a page name, optionally
            // followed by a mode such as changed.
            string[][] shots = {
                new string[0], new[] { "play" }, new[] { "closed" }, new[] { "options" }, new[] { "options", "changed" }, new[] { "controls" }, new[] { "mods" },
                new[] { "debug" }, new[] { "debug", "changed" }, new[] { "keyboard" }, new[] { "controller" } };
            string[] maps = { "capture", "dup", "reserved", "end", "reset", "changed", "mouse", "mousedup" };
            string[] looks = { "cpu", "dx12", "wide", "21", "50", "sharp", "fxaa", "novsync", "osd", "clean", "nograin", "original", "6" };
            var all = new System.Collections.Generic.List<string[]>(shots);
            // Every map mode is drawn for both the keyboard and the controller page, which gives
            // 16 cases from the 8 names.
            foreach (string m in maps) { all.Add(new[] { "keyboard", m }); all.Add(new[] { "controller", m }); }
            all.Add(new[] { "graphics" });
            foreach (string m in looks) all.Add(new[] { "graphics", m });
            foreach (string[] a in all)
            {
                // The name joins the arguments, so {"keyboard", "mousedup"} gives
                // shot-keyboard-mousedup.png in the temp folder. The old file is deleted first so
                // that a leftover cannot pass the check.
                string png = Path.Combine(Path.GetTempPath(), "shot-" + string.Join("-", a) + ".png");
                File.Delete(png);
                var args = new System.Collections.Generic.List<string> { "--picture", png };
                args.AddRange(a);
                Main(args.ToArray());
                // Only the four-byte PNG signature is compared, not the picture itself.
                Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(png).Take(4).ToArray());
            }
        }
    }
}
