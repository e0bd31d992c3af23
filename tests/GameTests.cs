/*
 * Tests starting the game and the disc checks that come before it. The first test fills
 * launcher.ini and settings.ini, places an unpacked program in disc-eu, and registers a ReShade
 * Vulkan layer for the current user. It then reads the run log the game program wrote, to see
 * which SOR_ and SORGS_ variables it was given. Afterwards it checks that the layer and the iso
 * line are gone. The other tests cover refused discs, a missing game file, the --read-disc mode,
 * ISO reading and the rotation of run logs.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

partial class Launcher
{
    public class GameTests
    {
        /// <summary>
        /// Registry key of the Vulkan implicit layers under HKCU. The test adds a manifest value
        /// here and expects the launcher to remove it after the run.
        /// </summary>
        const string Layers = @"Software\Khronos\Vulkan\ImplicitLayers";

        [Fact]
        public void NewGameStartsTheGameWithTheSettingsAndComesBackWhenItEnds()
        {
            string iso = EuropeanIso();
            // FirstStartIni plus extra lines, each expected to reach the game as a variable. For
            // example, pad_START=NONE becomes SOR_PAD_BUTTONS=START=NONE, mouse_speed=8 becomes
            // SOR_MOUSE_SPEED=8 and toggle=6 becomes SOR_TOGGLE=R1.
            using (var f = Fresh(FirstStartIni.Concat(new[] { "iso=" + iso, "swap=1", "key_WALK=LEFT_CONTROL", "pad_START=NONE", "F8=1", "F6=1", "vu1engine=nostro", "upscalefix=6", "mouse_speed=8", "toggle=6" }).ToArray()))
            {
                File.WriteAllLines(Path.Combine(Here, "settings.ini"), new[] { "bgm=3" });
                Directory.CreateDirectory(Path.Combine(Here, "disc-eu"));
                // The unpacked program sits in disc-eu, so this run reaches the game. The next
                // test gets a version refusal from the same ISO when this folder is absent.
                File.WriteAllText(Path.Combine(Here, "disc-eu", "SLES_529.50.pc"), "unpacked program");
                string manifest = Path.Combine(Here, "reshade-layer", "ReShade64.json");
                Directory.CreateDirectory(Path.GetDirectoryName(manifest));
                File.WriteAllText(manifest, "{}");
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Layers)) k.SetValue(manifest, 0);

                // Choose(0) is NEW GAME. The game program logs its lines and returns 0 after
                // sleeping about three seconds, and the launcher is expected to report that as
                // closing right away with error 0.
                f.Choose(0);
                Assert.StartsWith("THE GAME CLOSED RIGHT AWAY (ERROR 0)", f.message);
                // The first run's log is logs/run-1.txt, which the game program received as
                // SOR_LOG, since its "ELF file loaded" line ends up there.
                string log = File.ReadAllText(Path.Combine(Here, "logs", "run-1.txt"));
                foreach (string line in new[] { "ELF file loaded", "[sor-gs]", "SORGS_SERIAL=SLES-52950", "SOR_GRAPHICS=gpu 3 1", "SOR_PAD_SWAP=1",
                    "SOR_KEYS=WALK=LEFT_CONTROL", "SOR_PAD_BUTTONS=START=NONE", "SOR_FREECAM=1", "SOR_CHEATS=modding", "SOR_VU1=nostro", "SORGS_HALFPIXEL=4",
                    "SORGS_BILINEAR=1", "SOR_MOUSE_SPEED=8", "SOR_TOGGLE=R1", "SOR_NO_POST=1", "SORGS_VSYNC=1" })
                    Assert.Contains(line, log);
                // With these ini lines, no SOR_FOV variable may be passed.
                Assert.DoesNotContain("SOR_FOV", log);
                // After the game ends, the layer folder and its registry value must be gone. The
                // iso path must also be replaced in launcher.ini by the serial read from the disc.
                Assert.False(Directory.Exists(Path.GetDirectoryName(manifest)));
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Layers)) Assert.Null(k.GetValue(manifest));
                Assert.DoesNotContain("iso=", Ini);
                Assert.Contains("serial=SLES-52950", Ini);
            }
        }

        [Fact]
        public void NewGameSaysWhatIsMissingOrWrongAndForgetsTheDisc()
        {
            // A disc whose SYSTEM.CNF boots SLPM_123.45. The launcher is expected to name it
            // SLPM-12345 in its refusal.
            string other = MakeIso("other", "SYSTEM.CNF", "BOOT2 = cdrom0:\\SLPM_123.45;1\n", "SLPM_123.45", "x");
            using (var f = Fresh("iso=" + other))
            {
                f.Play();
                Assert.StartsWith("THIS DISC IS SLPM-12345", f.message);
                // A refused disc is forgotten: its iso line is dropped from launcher.ini.
                Assert.DoesNotContain("iso=", Ini);
                // The ini is rewritten by hand to point at the European image, whose program text
                // does not match the expected one.
                File.WriteAllText(Path.Combine(Here, "launcher.ini"), "iso=" + EuropeanIso());
                f.Play();
                Assert.StartsWith("THIS DISC'S GAME IS A DIFFERENT VERSION OF SLES-52950", f.message);
                // After the version refusal, no program file is left at f.Elf.
                Assert.False(File.Exists(f.Elf));
            }
            string[] games = { "game-eu.exe", "game-us.exe" };
            // Both game programs are moved aside, so Play must name the missing GAME-EU.EXE. The
            // finally block restores them, because later tests start them.
            foreach (string g in games) File.Move(Path.Combine(Here, g), Path.Combine(Here, g + ".away"));
            try
            {
                using (var f = Fresh()) { f.Play(); Assert.Equal("THE GAME FILE (GAME-EU.EXE) IS MISSING  ·  DOWNLOAD AND UNZIP THE PACKAGE AGAIN", f.message); }
            }
            finally { foreach (string g in games) File.Move(Path.Combine(Here, g + ".away"), Path.Combine(Here, g)); }
        }

        [Fact]
        public void ReadDiscFromTheCommandLineWritesTheRefusal()
        {
            string outDir = Path.Combine(Path.GetTempPath(), "read-disc");
            Directory.CreateDirectory(outDir);
            // Run as a separate process, --read-disc exits with 1 on a refusal and writes the
            // message to read-disc-error.txt in the given folder. A DLL serves as a file that is
            // not a disc image.
            Assert.Equal(1, Run(Path.Combine(Here, "Launcher.exe"), "--read-disc", EuropeanIso(), outDir));
            Assert.StartsWith("THIS DISC'S GAME IS A DIFFERENT VERSION", File.ReadAllText(Path.Combine(outDir, "read-disc-error.txt")));
            Assert.Equal(1, Run(Path.Combine(Here, "Launcher.exe"), "--read-disc", Path.Combine(Here, "sor-gs.dll"), outDir));
            Assert.StartsWith("THIS FILE IS NOT A DISC IMAGE", File.ReadAllText(Path.Combine(outDir, "read-disc-error.txt")));
        }

        [Fact]
        public void DiscsAreToldByTheirBootLineAndImagesReadToAnyDepth()
        {
            GameDisc d;
            // DiscOf returns empty text on success. A lower-case boot2 key and file name still
            // give the serial SLUS-20902.
            Assert.Equal("", DiscOf(MakeIso("us", "SYSTEM.CNF", "VER=1\nboot2=cdrom0:\\slus_209.02;1\n", "SLUS_209.02", "x"), out d));
            Assert.Equal("SLUS-20902", d.Serial);
            // A disc with no SYSTEM.CNF, or one with only a BOOT line and no BOOT2, is refused as
            // not a PlayStation 2 game disc.
            Assert.StartsWith("THIS IS NOT A PLAYSTATION 2 GAME DISC", DiscOf(MakeIso("nocnf", "README.TXT", "x"), out d));
            Assert.StartsWith("THIS IS NOT A PLAYSTATION 2 GAME DISC", DiscOf(MakeIso("noboot", "SYSTEM.CNF", "BOOT = cdrom:\\PSX.EXE;1\n"), out d));
            // IsoFiles keys each file by its path from the root with a leading slash, and that
            // includes a file three folders deep.
            using (var s = new FileStream(MakeIso("deep", "A/B/C/D.BIN", "x", "SYSTEM.CNF", "x"), FileMode.Open))
                Assert.Equal(new[] { "/A/B/C/D.BIN", "/SYSTEM.CNF" }, IsoFiles(s).Keys.OrderBy(k => k).ToArray());
            // IsProgram accepts the game program and rejects both a DLL and a file that does not
            // exist.
            Assert.True(IsProgram(Path.Combine(Here, "game-eu.exe")));
            Assert.False(IsProgram(Path.Combine(Here, "sor-gs.dll")));
            Assert.False(IsProgram(Path.Combine(Here, "nothing.exe")));
        }

        [Fact]
        public void LogsKeepTheLastFiveRunsWithTheUserNameScrubbed()
        {
            using (var f = Fresh())
            {
                Directory.CreateDirectory(f.LogDir);
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // Five earlier logs, each containing the user's profile folder.
                for (int n = 1; n <= 5; n++) File.WriteAllText(Path.Combine(f.LogDir, "run-" + n + ".txt"), n + " " + home + "/save");
                // NextLog returns run-1.txt as the path for the new log after shifting the old
                // logs up. The old run-1 becomes run-2 with the profile path replaced by
                // %USERPROFILE%, and the old run-4 becomes run-5. The old run-5 is dropped, so
                // four files remain.
                Assert.Equal(Path.Combine(f.LogDir, "run-1.txt"), f.NextLog());
                Assert.Equal(new[] { "run-2.txt", "run-3.txt", "run-4.txt", "run-5.txt" }, Directory.GetFiles(f.LogDir).Select(Path.GetFileName).OrderBy(n => n).ToArray());
                Assert.Equal("1 %USERPROFILE%/save", File.ReadAllText(Path.Combine(f.LogDir, "run-2.txt")));
                Assert.StartsWith("4 ", File.ReadAllText(Path.Combine(f.LogDir, "run-5.txt")));
            }
        }
    }
}
