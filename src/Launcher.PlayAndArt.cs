/*
 * Launches the game and paints the launcher's animated backdrop and graphics settings page. Play
 * checks that a game executable is present, gets a disc image (remembered or picked), validates it
 * and extracts the game code on first use. It then passes every saved setting to the game process
 * as environment variables and watches the per-run log until the game window appears. The paint
 * helpers draw letter-spaced text, the settings rows, falling ash, a seeded city skyline and the
 * Colosseum, while the sound helpers build short in-memory WAV effects and a looping fire noise
 * through waveOut. Logs are rotated before each run and scrubbed of the user's profile path before
 * and after it.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

partial class Launcher : Form {

    /// <summary>
    /// Each early return leaves the launcher open, with message set and a repaint requested; the
    /// launcher closes only when the game has started and is still running after the wait.
    /// </summary>
    void Play() {
        SdlStop();                           // give the sound back before the game takes it
        // The launch goes on only if at least one known disc's executable exists in the launcher
        // folder; otherwise Missing() supplies the message that is painted instead.
        bool any = false;
        foreach (GameDisc gd in GameDiscs)
            if (File.Exists(Path.Combine(dir, gd.ExeName))) any = true;
        message = any ? "" : Missing();
        if (message != "") { Invalidate(); return; }

        // ---- game disc: remembered, or asked for -------------------------
        string iso = ReadIso();
        // An empty or vanished remembered path opens the file picker; a remembered path that still
        // exists skips it.
        if (iso == "" || !File.Exists(iso)) {
            using (OpenFileDialog pick = new OpenFileDialog()) {
                pick.Title = "Choose your Shadow of Rome disc image (European SLES-52950 or American SLUS-20902)";
                pick.Filter = "Disc image (*.iso)|*.iso|All files|*.*";
                if (pick.ShowDialog(this) != DialogResult.OK) {
                    // never let the dialog disappear silently: say what the game
                    // needs and what the next try looks like
                    message = "THE GAME NEEDS YOUR OWN COPY OF THE DISC";
                    Invalidate();
                    return;
                }
                iso = pick.FileName;
            }
        }
        GameDisc chosen;
        // DiscOf returns an empty string when the image is accepted and sets chosen to the
        // matching disc; any other string is the reason shown to the player.
        message = DiscOf(iso, out chosen);
        if (message != "") {
            // a dead remembered disc must not be offered again every time
            try { WriteIni("iso", null); } catch { }
            Invalidate();                      // show the reason, not a frozen window
            return;
        }
        gameDisc = chosen;
        // The serial is stored as soon as the disc is known, even if the extraction below then
        // fails.
        WriteIni("serial", chosen.Serial);

        // Missing() is asked again now that gameDisc is set; the disc is read only when nothing is
        // missing and the extracted code file does not exist yet, so later launches skip the slow
        // read.
        message = Missing();
        if (message == "" && !File.Exists(Elf)) {
            message = "READING YOUR DISC  ·  ONLY THE FIRST TIME";
            // Update paints the notice now, because ReadDisc blocks the UI thread and the window
            // would not repaint until it returns.
            Invalidate(); Update();
            Cursor = Cursors.WaitCursor;
            message = ReadDisc(iso, DiscFolder, chosen);
            Cursor = Cursors.Default;
        }
        if (message != "") { Invalidate(); return; }
        // The image path is remembered only after the disc was validated and its code extracted.
        WriteIni("iso", iso);

        // The game gets the extracted code path, the image path and a literal 0 as arguments, each
        // path quoted so folders with spaces survive.
        ProcessStartInfo info = new ProcessStartInfo(Exe, "\"" + Elf + "\" \"" + iso + "\" 0");
        info.WorkingDirectory = dir;
        // UseShellExecute must be false for the EnvironmentVariables collection to reach the child
        // process.
        info.UseShellExecute = false;
        info.EnvironmentVariables["SORGS_SERIAL"] = chosen.Serial;
        info.EnvironmentVariables["SOR_FINESTRA"] = "1";
        // For example a GPU setup with scale 3 and api 2 sends "gpu 3 2"; without the GPU it sends
        // "cpu".
        info.EnvironmentVariables["SOR_GRAPHICS"] = !SavedGpu ? "cpu" : "gpu " + SavedScale + " " + SavedApi;
        info.EnvironmentVariables["SOR_WIDESCREEN"] = SavedWide.ToString();
        info.EnvironmentVariables["SOR_FULLSCREEN"] = SavedFull ? "1" : "0";
        info.EnvironmentVariables["SORGS_MODS"] = SavedMods ? "1" : "0";
        info.EnvironmentVariables["SORGS_TEXDUMP"] = SavedTexDump ? "1" : "0";
        info.EnvironmentVariables["SOR_RESHADE"] = SavedReshade ? "1" : "0";
        if (!SavedReshade) info.EnvironmentVariables["DISABLE_VK_LAYER_reshade_1"] = "1";
        // an earlier ReShade layer's private copy is removed now while nothing is running
        string why = RemoveOldReshadeCopy();
        if (why != "") { message = why; Invalidate(); }
        info.EnvironmentVariables["SOR_PAD_SWAP"] = SavedSwap ? "1" : "0";
        info.EnvironmentVariables["SOR_PAD_INVERT_Y"] = SavedInvY ? "1" : "0";
        info.EnvironmentVariables["SOR_PAD_INVERT_X"] = SavedInvX ? "1" : "0";
        info.EnvironmentVariables["SOR_MOUSE_LOOK"] = SavedMouseLook ? "1" : "0";
        info.EnvironmentVariables["SOR_MOUSE_SPEED"] = SavedMouseSpeed.ToString();
        info.EnvironmentVariables["SOR_MOUSE_INVERT_Y"] = SavedMouseInvY ? "1" : "0";
        // Index 0 means no toggle; any other value picks MapNames shifted by one, so 1 sends
        // MapNames[0].
        info.EnvironmentVariables["SOR_TOGGLE"] = SavedToggle == 0 ? "off" : MapNames[SavedToggle - 1];
        // EnsureGameVols runs before the two mapping strings are built by MapEnv, false giving the
        // keys and true the pad buttons.
        EnsureGameVols();
        info.EnvironmentVariables["SOR_KEYS"] = MapEnv(false);
        info.EnvironmentVariables["SOR_PAD_BUTTONS"] = MapEnv(true);
        info.EnvironmentVariables["SOR_60HZ"] = Saved60 ? "1" : "0";
        info.EnvironmentVariables["SORGS_SHARPNESS"] = SavedSharp.ToString();
        info.EnvironmentVariables["SORGS_FXAA"] = SavedFxaa ? "1" : "0";
        info.EnvironmentVariables["SORGS_VSYNC"] = SavedVsync ? "1" : "0";
        if (SavedNoPost) info.EnvironmentVariables["SOR_NO_POST"] = "1";
        // Turning post-processing off also forces these three effect switches off; with
        // post-processing on, they follow the vignette setting.
        if (SavedNoPost || !SavedVignette) {
            info.EnvironmentVariables["SOR_NO_VIGNETTE"] = "1";
            info.EnvironmentVariables["SOR_NO_HAZE"] = "1";
            info.EnvironmentVariables["SOR_NO_DOF"] = "1";
        }
        // The field of view is sent only when it differs from the default of 100, e.g. 115 is sent
        // as "115".
        if (SavedFov != 100) info.EnvironmentVariables["SOR_FOV"] = SavedFov.ToString();
        info.EnvironmentVariables["SORGS_OSD"] = SavedOsd ? "1" : "0";
        info.EnvironmentVariables["SOR_AUDIO_STRETCH"] = SavedSmooth ? "1" : "0";
        // Values 1 and 2 pick the two named alternatives; 0 or any other value sends the third.
        int vu1 = SavedVu1; info.EnvironmentVariables["SOR_VU1"] = vu1 == 1 ? "pcsx2" : vu1 == 2 ? "confronto" : "nostro";
        // SavedUpFix indexes five parallel tables: halfpixel and native scaling are always sent,
        // the other three only when their entry is non-empty, and 0 sends none of them.
        if (SavedUpFix > 0) {
            info.EnvironmentVariables["SORGS_HALFPIXEL"] = UpHp[SavedUpFix];
            info.EnvironmentVariables["SORGS_NATIVESCALING"] = UpNs[SavedUpFix];
            if (UpRs[SavedUpFix] != "") info.EnvironmentVariables["SORGS_ROUNDSPRITE"] = UpRs[SavedUpFix];
            if (UpMs[SavedUpFix] != "") info.EnvironmentVariables["SORGS_MERGESPRITE"] = UpMs[SavedUpFix];
            if (UpBl[SavedUpFix] != "") info.EnvironmentVariables["SORGS_BILINEAR"] = UpBl[SavedUpFix];
        }
        if (SavedTimings) info.EnvironmentVariables["SOR_TEMPI"] = "1";
        info.EnvironmentVariables["SOR_DEBUG_PANEL"] = SavedDbgPanel ? "1" : "0";
        info.EnvironmentVariables["SOR_FREECAM"] = SavedDbgFreecam ? "1" : "0";
        info.EnvironmentVariables["SOR_ACTORS"] = SavedDbg(DActors) ? "1" : "0";
        info.EnvironmentVariables["SORGS_WIREFRAME"] = SavedDbg(DWire) ? "1" : "0";

        // NextLog rotates older logs and returns the path for this run, or an empty string if the
        // log folder cannot be prepared.
        string log = NextLog();
        info.EnvironmentVariables["SOR_LOG"] = log;
        info.EnvironmentVariables["SOR_CHEATS"] = DebugCheats();

        Process gameProc;
        // Any failure to start shows advice and leaves the launcher open.
        try { gameProc = Process.Start(info); }
        catch (Exception) { message = "COULD NOT START THE GAME  ·  CHECK YOUR ANTIVIRUS OR DOWNLOAD THE PACKAGE AGAIN"; Invalidate(); return; }

        // The game draws its first frame a few seconds after launch; until then
        // the log already shows how far it has got.
        Stopwatch wait = Stopwatch.StartNew();
        // dead records that the game exited before its window appeared, so the check after the
        // loop does not wait again.
        bool dead = false;
        // The wait is capped at 120 seconds; after that the launcher hides even if no window was
        // seen.
        while (wait.ElapsedMilliseconds < 120000) {
            // WaitForExit(150) both paces the loop and detects an early exit.
            if (gameProc.WaitForExit(150)) { dead = true; break; }
            // Refresh is needed because Process caches MainWindowHandle; without it the handle
            // would stay zero.
            gameProc.Refresh();
            if (gameProc.MainWindowHandle != IntPtr.Zero) break;

            string step = "STARTING THE GAME";
            string seen = ReadShared(log);
            // The later stage is tested first, so a log holding both markers reports the video
            // card step.
            if (seen.Contains("[sor-gs]") || seen.Contains("[sor] GS:")) step = "PREPARING THE VIDEO CARD";
            else if (seen.Contains("ELF file loaded")) step = "GAME CODE LOADED  ·  OPENING THE WINDOW";

            // Elapsed time is shown in whole seconds, e.g. 4300 ms gives "4 S".
            message = step + "  ·  " + (wait.ElapsedMilliseconds / 1000) + " S";
            Invalidate();
            Update();
            // DoEvents keeps the window responsive and painted while this loop holds the UI
            // thread.
            Application.DoEvents();
        }
        Hide();

        // If the game has exited, or exits within one more second, the launcher comes back with a
        // closing message; a game still running closes the launcher.
        if (dead || gameProc.WaitForExit(1000)) {
            // Clearing the remembered image makes the next Play ask for the disc again; a failure
            // to write is ignored.
            try { WriteIni("iso", null); } catch { }
            Thread.Sleep(300);               // let the game finish writing its logs first
            ScrubLogs();
            Show();
            // ClosedMessage turns the exit code into the text painted on the launcher.
            message = ClosedMessage(gameProc.ExitCode);
            Invalidate();
        } else Close();
    }

    // ---------------------------------------------------------------

    // The log is still open in the running game, so the wait loop reads it
    // through a share handle instead.
    static string ReadShared(string path) {
        // Sharing ReadWrite and Delete lets this open succeed alongside the game's own handle; any
        // failure, including an empty path from NextLog, returns an empty string and the loop
        // keeps its default step.
        try {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                                  FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader r = new StreamReader(fs)) return r.ReadToEnd();
        } catch { return ""; }
    }

    static StringFormat TypoWithSpaces() {
        // The shared GenericTypographic format is cloned so changing its flags does not affect
        // other users of it.
        StringFormat f = (StringFormat)StringFormat.GenericTypographic.Clone();
        // Without this flag a lone space measures zero width, which matters because the spaced
        // text is measured one character at a time.
        f.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
        return f;
    }

    // ---------------------------------------------------------------- text

    // Draws the text one letter at a time with a gap between the letters.
    static void Spaced(Graphics g, string s, Font f, Brush b, float x, float y, float gap) {
        // Each character is drawn at x, then x advances by its measured width plus the gap, so the
        // gap follows every letter, the last included.
        foreach (char ch in s) {
            string one = ch.ToString();
            g.DrawString(one, f, b, x, y, StringFormat.GenericTypographic);
            x += g.MeasureString(one, f, PointF.Empty, Typo).Width + gap;
        }
    }

    /// <summary>
    /// Sums the same advances as Spaced and removes the trailing gap: two letters 10 and 12 wide
    /// with gap 2 give 10+2+12+2-2 = 24. An empty string returns minus the gap.
    /// </summary>
    static float SpacedWidth(Graphics g, string s, Font f, float gap) {
        float w = 0;
        foreach (char ch in s) w += g.MeasureString(ch.ToString(), f, PointF.Empty, Typo).Width + gap;
        return w - gap;
    }

    // ---------------------------------------------------------------- art

    void Highlight(Graphics g, Rectangle b, bool strong, Brush gold) {
        // The wash fades left to right across the box, from dark red at alpha 90 for a strong row
        // or 35 otherwise to fully transparent.
        using (LinearGradientBrush wash = new LinearGradientBrush(b,
                Color.FromArgb(strong ? 90 : 35, 120, 22, 14), Color.FromArgb(0, 120, 22, 14), 0f))
            g.FillRectangle(wash, b);
        // A gold diamond 14 pixels across sits left of the box, centred 16 pixels left of and 21
        // below its corner.
        g.FillPolygon(gold, new PointF[] {
            new PointF(b.X - 16, b.Y + 14), new PointF(b.X - 9, b.Y + 21),
            new PointF(b.X - 16, b.Y + 28), new PointF(b.X - 23, b.Y + 21) });
    }

    /// <summary>
    /// Draws one row per GItems entry into the matching PageBoxes rectangle: the label on the left,
    /// the current value right-aligned, and a second line with GLatin and Describe text.
    /// </summary>
    void PaintGraphics(Graphics g, Brush gold, Brush bone, Brush ash, Brush ashText, Brush dimGold) {
        for (int i = 0; i < GItems.Length; i++) {
            Rectangle b = PageBoxes[i];
            bool selected = i == sel;
            // Row 0 is strong when a GPU renderer is installed, row 10 when something changed,
            // rows 1, 2, 3, 6 and 7 only while the GPU is in use, and every other row always.
            bool strong = i == 0 ? GpuInstalled : i == 10 ? Changed : (i == 1 || i == 2 || i == 3 || i == 6 || i == 7) ? useGpu : true;
            if (selected) Highlight(g, b, strong, gold);
            // Strong rows are gold when selected and bone otherwise; weak rows are ash whether
            // selected or not.
            Spaced(g, GItems[i], rowFont, strong ? selected ? gold : bone : ash,
                   b.X + 6, b.Y + 5, 2f);

            string value;
            switch (i) {
                case 0: value = !useGpu ? "PROCESSOR" : api == 2 ? "DIRECTX 12" : api == 3 ? "VULKAN" : "DIRECTX 11"; break;
                case 1: value = scale + "X"; break;
                case 2: value = sharp == 0 ? "OFF" : sharp == 1 ? "LOW" : "HIGH"; break;
                case 3: value = fxaa ? "FXAA" : "OFF"; break;
                case 4: value = ScreenNames[wide]; break;
                case 5: value = hz60 ? "60 FPS" : "50 FPS"; break;
                case 6: value = vsync ? "ON" : "OFF"; break;
                case 7: value = showOsd ? "ON" : "OFF"; break;
                case 8: value = nopost ? "CLEAN" : vignette ? "ORIGINAL" : "NO GRAIN"; break;
                // For example fov 115 shows "+15%".
                case 9: value = fov == 100 ? "ORIGINAL" : "+" + (fov - 100) + "%"; break;
                // Rows with no value, such as row 10, draw only the label and the description
                // line.
                default: value = ""; break;
            }
            if (value != "") {
                // The arrows appear only on strong rows.
                string shown = strong ? "‹ " + value + " ›" : value;
                // Right alignment subtracts the spaced width of the shown text from the box's
                // right edge minus 6.
                Spaced(g, shown, valueFont, strong ? selected ? gold : bone : ash,
                       b.Right - 6 - SpacedWidth(g, shown, valueFont, 2f), b.Y + 9, 2f);
            }

            string d = Describe(i);
            Spaced(g, GLatin[i] + (d != "" ? "  ·  " + d : ""), latinFont,
                   strong ? dimGold : ashText, b.X + 8, b.Y + 26, 2f);
        }
    }

    // ------------------------------------------------------------- ashes

    Flake NewAsh() {
        // New flakes start just above the top edge at a random x across the 960-pixel width; about
        // 18% of them are embers.
        Flake f = new Flake { X = (float)(rnd.NextDouble() * 960), Y = -10,
                              Ember = rnd.NextDouble() < 0.18 };
        // Embers measure 1.5 to 3 pixels, ash flakes 1.2 to 3.5.
        f.Size = f.Ember ? 1.5f + (float)rnd.NextDouble() * 1.5f : 1.2f + (float)rnd.NextDouble() * 2.3f;
        f.VY = 0.25f + (float)rnd.NextDouble() * 0.6f;
        f.VX = 0.1f + (float)rnd.NextDouble() * 0.3f;
        // The phase starts anywhere in about one full sine cycle so flakes do not sway in step.
        f.Phase = (float)(rnd.NextDouble() * 6.28);
        return f;
    }

    void StepAsh() {
        for (int i = 0; i < Cinders.Length; i++) {
            Flake f = Cinders[i];
            f.Phase += 0.03f;
            // The drift is always rightward, with a sine sway of up to 0.35 pixels per step on
            // top.
            f.X += f.VX + (float)Math.Sin(f.Phase) * 0.35f;
            f.Y += f.VY;
            // A flake that falls past y 550 or drifts past x 975 is replaced by a fresh one at the
            // top, so the count stays fixed at the length of Cinders.
            if (f.Y > 550 || f.X > 975) Cinders[i] = NewAsh();
        }
    }

    void PaintAsh(Graphics g) {
        foreach (Flake f in Cinders) {
            // Embers flicker between alpha 150 and 240 at twice the phase rate; ash varies between
            // 70 and 110.
            int alpha = f.Ember
                ? (int)(150 + 90 * Math.Abs(Math.Sin(f.Phase * 2)))
                : (int)(70 + 40 * Math.Abs(Math.Sin(f.Phase)));
            // The ember's green channel swings between 60 and 180 with the phase, moving its
            // colour between red and orange.
            Color c = f.Ember
                ? Color.FromArgb(alpha, 255, 120 + (int)(60 * Math.Sin(f.Phase)), 40)
                : Color.FromArgb(alpha, 150, 140, 130);
            // The glow is five flake sizes across, offset by two sizes so it is centred on the
            // flake, at one sixth of the flake's alpha.
            if (f.Ember) using (SolidBrush glow = new SolidBrush(Color.FromArgb(alpha / 6, 255, 90, 20)))
                g.FillEllipse(glow, f.X - f.Size * 2, f.Y - f.Size * 2, f.Size * 5, f.Size * 5);
            using (SolidBrush b = new SolidBrush(c)) g.FillEllipse(b, f.X, f.Y, f.Size, f.Size);
        }
    }

    // --------------------------------------------------------------- Rome

    // Sounds.  Each sound is a short WAV (44-byte header + 16-bit PCM) kept in
    // memory and played with PlaySound.
    static IntPtr MakeSound(int ms, Func<double, double> wave) {
        // n is the sample count at 22050 Hz, e.g. 40 ms gives 882 samples and 1764 data bytes.
        int n = 22050 * ms / 1000;
        MemoryStream m = new MemoryStream();
        BinaryWriter w = new BinaryWriter(m);
        // These writes form the standard RIFF/WAVE header: chunk size 36 plus the data bytes, then
        // a format chunk for mono 16-bit PCM at 22050 Hz (44100 bytes per second, block align 2),
        // then the data chunk size.
        w.Write(0x46464952u); w.Write(36 + n * 2); w.Write(0x45564157u);
        w.Write(0x20746D66u); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(22050); w.Write(44100); w.Write((short)2); w.Write((short)16);
        w.Write(0x61746164u); w.Write(n * 2);
        for (int i = 0; i < n; i++) {
            double t = i / 22050.0;
            // short attack guard, then whatever decay the sound asked for
            double v = wave(t) * Math.Min(1.0, t * 2000.0);
            // Values are clamped to -1..1 before scaling so a loud wave cannot wrap around when
            // cast to short.
            w.Write((short)(Math.Max(-1, Math.Min(1, v)) * 32767));
        }
        byte[] data = m.ToArray();
        // Pinning keeps the array at a fixed address, which PlaySound needs with SND_MEMORY and
        // SND_ASYNC because it reads the buffer after the call returns.
        return GCHandle.Alloc(data, GCHandleType.Pinned).AddrOfPinnedObject();  // never freed, on purpose
    }

    static void PlayEffect(IntPtr snd) {
        // SND_MEMORY treats the pointer as a whole WAV image, SND_ASYNC returns at once, and
        // SND_NODEFAULT plays no system sound if this one fails; any exception is ignored.
        try { PlaySound(snd, IntPtr.Zero, SND_MEMORY | SND_ASYNC | SND_NODEFAULT); } catch { }
    }

    void PlayClick() {
        // Clicks are silent while the launcher is hidden or sounds are off.
        if (!Visible || !UseSnd) return;
        PlayEffect(ClickSound);
        lastTickMs = Environment.TickCount + 120;   // the change tick next frame is part of this click
        // skipTick makes the next CheckTick swallow the change the click causes, and the later
        // lastTickMs holds off any tick until 215 ms after the click.
        skipTick = true;
    }

    // the focus ticks once when the selection or the open sub-page changes
    void CheckTick() {
        // Nothing happens unless the selection, page or map scroll changed since the last call.
        if (sel == lastSel && page == lastPage && mapScroll == lastScroll) return;
        // lastSel below zero marks the very first call, which only records the state, so opening
        // the launcher makes no tick.
        bool first = lastSel < 0;
        lastSel = sel; lastPage = page; lastScroll = mapScroll;
        if (first || skipTick || !Visible) { skipTick = false; return; }
        if (!UseSnd || Environment.TickCount - lastTickMs < 95) return;   // no machine-gun on held keys
        lastTickMs = Environment.TickCount;
        PlayEffect(TickSound);
    }

    // The city skyline as one polygon, drawn in a single FillPath instead of a
    // Fill call per building.  Built once and reused every frame — see PaintRome.
    static GraphicsPath RomeSkyline() {
        GraphicsPath p = new GraphicsPath();
        // The fixed seed gives the same skyline on every run.
        Random rnd = new Random(11);
        List<PointF> pts = new List<PointF>();
        pts.Add(new PointF(0, 540));
        float x = 0;
        while (x < 960) {
            // Buildings are skipped between x 530 and 810, but one that starts just before 530 can
            // still reach up to 52 pixels into the gap.
            if (x > 530 && x < 810) { x = 810; continue; }   // the city falls away on both sides of the arena hill
            // Each building is 18 to 52 pixels wide with its roof between y 492 and 518.
            float w = 18 + (float)rnd.NextDouble() * 34, top = 492 + (float)rnd.NextDouble() * 26;
            // About 15% of buildings get a pointed roof that peaks 10 pixels above its eaves.
            if (rnd.NextDouble() < 0.15) {
                pts.Add(new PointF(x, top));
                pts.Add(new PointF(x + w / 2, top - 10));
                pts.Add(new PointF(x + w, top));
            } else { pts.Add(new PointF(x, top)); pts.Add(new PointF(x + w, top)); }
            x += w;
        }
        // The polygon starts and ends on the ground line at y 540; the last building may overrun x
        // 960 before this closing point.
        pts.Add(new PointF(960, 540));
        p.AddPolygon(pts.ToArray());
        p.FillMode = FillMode.Winding;
        return p;
    }

    // Skyline, ground glow and the distant Colosseum under the board.
    void PaintRome(Graphics g) {
        // warm light rising from behind the Colosseum only
        RectangleF glow = new RectangleF(-200, 380, 1360, 320);
        using (GraphicsPath gp = new GraphicsPath()) {
            gp.AddEllipse(glow);
            using (PathGradientBrush pgb = new PathGradientBrush(gp)) {
                // The centre is moved to (660, 540), near the Colosseum, so the glow is brightest
                // there at alpha 70 and fades to transparent at the ellipse edge.
                pgb.CenterPoint = new PointF(660, 540);
                pgb.CenterColor = Color.FromArgb(70, 200, 70, 20);
                pgb.SurroundColors = new Color[] { Color.FromArgb(0, 200, 70, 20) };
                // Only the band from y 380 to 540 is filled, so the ellipse's lower part is never
                // drawn.
                g.FillRectangle(pgb, 0, 380, 960, 160);
            }
        }
        // the city is ONE closed polygon with horizontal rooflines, so it's one FillPath
        if (romePath == null) romePath = RomeSkyline();
        using (SolidBrush sky = new SolidBrush(Color.FromArgb(235, 6, 4, 4)))
            g.FillPath(sky, romePath);

        PaintColosseum(g);
    }

    // where the building's outer wall stands, by screen x
    static float ColTop(float x) {
        // Smaller y is higher on screen, so the wall steps down to the right: x 700 gives 432, x
        // 780 gives 486.
        if (x < 690) return 418; if (x < 715) return 432; if (x < 745) return 452; if (x < 770) return 470; return 486;
    }

    void PaintColosseum(Graphics g) {
        // the Colosseum seen from well outside the city: the oval with its
        // arches and rows of windows rising from the ground
        List<PointF> wall = new List<PointF> { new PointF(545, 540) };
        // The wall outline has one point per pixel from x 545 to 800 following ColTop, with the
        // outermost 6 pixels on each side dropped a further 6 pixels.
        for (float x = 545; x <= 800; x++) wall.Add(new PointF(x, ColTop(x) + ((x < 551 || x > 794) ? 6 : 0)));
        wall.Add(new PointF(800, 540));
        using (SolidBrush body = new SolidBrush(Color.FromArgb(245, 6, 4, 4)))
            g.FillPolygon(body, wall.ToArray());

        using (SolidBrush shadow = new SolidBrush(Color.FromArgb(120, 190, 80, 25)))
        using (SolidBrush lit    = new SolidBrush(Color.FromArgb(70, 160, 65, 20)))
        using (SolidBrush daylit = new SolidBrush(Color.FromArgb(55, 200, 110, 50))) {
            // The three arcade rows start at y 436, 466 and 496; the bottom row uses the lit
            // brush, the upper two the darker shadow brush.
            float[] rows = { 436, 466, 496 };
            for (int r = 0; r < 3; r++) {
                float top = rows[r];
                for (int i = -7; i <= 7; i++) {
                    double th = i * 0.2;
                    // Arches sit 0.2 radians apart as if spaced around an oval: cx runs from about
                    // 552 to 793, and width shrinks with the cosine as they turn away.
                    float cx = (float)(672.5 + 127.5 * Math.Sin(th) * 0.96);
                    float w = (float)(11 * Math.Cos(th));
                    // The width test drops positions ±6 and ±7, leaving eleven per row; an arch is
                    // also skipped where the wall top is below the row, so i = 5, at x about 775
                    // with wall top 486, appears only in the lowest row.
                    if (w < 4 || ColTop(cx) > top - 3) continue;                 // above the wall top
                    using (GraphicsPath arch = new GraphicsPath()) {
                        arch.AddArc(cx - w / 2, top, w, w, 180, 180);            // semicircle seen end-on
                        // The sides run from the arch's springing down to 20 pixels below the row
                        // top, closing the opening into a door shape.
                        arch.AddLine(cx + w / 2, top + w / 2, cx + w / 2, top + 20);
                        arch.AddLine(cx - w / 2, top + 20, cx - w / 2, top + w / 2);
                        arch.CloseFigure();
                        g.FillPath(r == 2 ? lit : shadow, arch);
                    }
                }
                for (float x = 548; x < 797; x++)                                // the lit cornice above the row
                    if (ColTop(x) < top - 5) g.FillRectangle(daylit, x, top - 4, 1, 1.2f);
            }
            // i takes -7, -5, -3, -1 and 1; only positions under the highest wall step (418, x
            // below 690) get a doorway, so i = 1 at x about 697 is left out.
            for (int i = -7; i <= 2; i += 2) {                                   // doorways nearest the camera
                float cx = (float)(672.5 + 127.5 * Math.Sin(i * 0.2) * 0.96);
                if (ColTop(cx) <= 420) g.FillRectangle(lit, cx - 2.5f, 424, 5, 6);
            }
        }
    }

    // ----------------------------------------------------------- fire

    void StartFire() {
        try {
            const int seconds = 8;                         // one loop, seamless
            const int sampleRate = 22050;
            // The buffer holds 176400 samples, 8 seconds at 22050 Hz.
            short[] pcm = new short[sampleRate * seconds];
            // Seed 5 makes the fire sound identical on every start.
            Random r = new Random(5);

            // brown noise
            double[] raw = new double[pcm.Length];
            double a = 0, b = 0;
            for (int i = 0; i < raw.Length; i++) {
                double x = r.NextDouble() * 2 - 1;
                // Two cascaded one-pole low-pass filters with coefficients 0.02 and 0.05 turn
                // white noise into a deep rumble; the output is mostly the smoother stage with a
                // little of the first.
                a += (x - a) * 0.02; b += (a - b) * 0.05;
                raw[i] = b * 1.5 + a * 0.1;
            }

            // the little cracks and pops on top of the rumble
            for (int c = 0; c < 72; c++) {
                // Positions stop 2000 samples before the end so each 400-sample burst stays inside
                // the buffer.
                int p = r.Next(pcm.Length - 2000);
                // Each crackle is noise at level 0.08 to 0.26 decaying with a time constant of 40
                // samples.
                double lvl = 0.08 + r.NextDouble() * 0.18;
                for (int i = 0; i < 400; i++)
                    raw[p + i] += lvl * Math.Exp(-i / 40.0) * (r.NextDouble() * 2 - 1);
            }

            // crossfade the seam so the loop point cannot click
            int blend = sampleRate / 2;
            // The first half second (11025 samples) is blended with the last: at i 0 it is wholly
            // the sample at pcm.Length - blend, so playback wrapping from the shortened end back
            // to the start stays continuous.
            for (int i = 0; i < blend; i++) {
                double t = (double)i / blend;
                raw[i] = raw[i] * t + raw[pcm.Length - blend + i] * (1 - t);
            }

            // The 0.03 gain sets the volume and clamping stops peaks from wrapping; only 165375
            // samples are converted, and the rest of pcm stays zero and is never played.
            for (int i = 0; i < pcm.Length - blend; i++)
                pcm[i] = (short)(Math.Max(-1, Math.Min(1, raw[i] * 0.03)) * 32767);

            // the last `blend` samples, already faded into the start, are left out
            int byteCount = (pcm.Length - blend) * 2;

            // Mono 16-bit PCM at 22050 Hz, 44100 bytes per second, matching the samples built
            // above.
            WaveFormat wf = new WaveFormat { tag = 1, ch = 1, rate = sampleRate,
                                             bytes = sampleRate * 2, align = 2, bits = 16 };
            // Device -1 is WAVE_MAPPER, letting Windows pick the output; a nonzero result leaves
            // fireOut zero so UpdateFire tries again later.
            if (waveOutOpen(out fireOut, -1, ref wf, IntPtr.Zero, IntPtr.Zero, 0) != 0) {
                fireOut = IntPtr.Zero; return;
            }
            // The samples are copied out only once the device is open, so a failed open, retried
            // on every tick, leaves nothing behind.
            IntPtr data = Marshal.AllocHGlobal(byteCount);
            Marshal.Copy(pcm, 0, data, pcm.Length - blend);
            // loops set to int.MaxValue repeats the buffer for as long as the device plays.
            WaveHdr h = new WaveHdr { data = data, len = byteCount, flags = 0x0c, loops = int.MaxValue };
            int sz = Marshal.SizeOf(typeof(WaveHdr));
            // The header goes to unmanaged memory because the device keeps using it after these
            // calls; neither it nor the sample block is freed here.
            IntPtr hp = Marshal.AllocHGlobal(sz);
            Marshal.StructureToPtr(h, hp, false);
            waveOutPrepareHeader(fireOut, hp, sz);
            waveOutWrite(fireOut, hp, sz);
            // firePlaying records that the device is unpaused, which UpdateFire compares against.
            firePlaying = true;
        } catch { fireOut = IntPtr.Zero; }
    }

    // quiet when the window is minimized or hidden
    void UpdateFire() {
        // want is true only when sounds are on and the launcher is visible and not minimized.
        bool want = UseSnd && WindowState != FormWindowState.Minimized && Visible;
        if (want && fireOut == IntPtr.Zero) StartFire();
        else if (fireOut != IntPtr.Zero && want != firePlaying) {
            if (want) waveOutRestart(fireOut); else waveOutPause(fireOut);
            firePlaying = want;
        }
    }

    // --------------------------------------------------------------- logs
    // One file per run in a folder next to the game; the last five are kept.

    string LogDir { get { return Path.Combine(dir, "logs"); } }

    string NextLog() {
        try {
            Directory.CreateDirectory(LogDir);
            ScrubLogs();                  // cover the one just written and anything older
            // For example at(1) is logs/run-1.txt under the launcher folder.
            Func<int, string> at = n => Path.Combine(LogDir, "run-" + n + ".txt");
            // Rotation deletes run-5, then moves 4 down to 1 each up one number, freeing run-1 for
            // this run, so at most five logs remain.
            if (File.Exists(at(5))) File.Delete(at(5));
            for (int n = 4; n >= 1; n--) if (File.Exists(at(n))) File.Move(at(n), at(n + 1));
            return at(1);
        } catch { return ""; }
    }

    // Replace the Windows user NAME with %USERPROFILE% before anyone shares a
    // log.  Runs after the game, and at the top of every new launch, so a game
    // killed mid-run is cleaned the next time.
    void ScrubLogs() {
        try {
            if (!Directory.Exists(LogDir)) return;
            string user = Environment.UserName, home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            foreach (string f in Directory.GetFiles(LogDir, "run-*.txt")) {
                string text = File.ReadAllText(f), clean = text;
                // The length check leaves a profile path of three characters or fewer, such as a
                // bare drive root, unreplaced; the replacement is escaped and case-insensitive.
                if (home.Length > 3)
                    clean = System.Text.RegularExpressions.Regex.Replace(clean,
                        System.Text.RegularExpressions.Regex.Escape(home), "%USERPROFILE%",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // This pass replaces the name in forward-slash paths of the form /Users/name
                // followed by a slash, a quote, whitespace or the end, keeping the prefix through
                // $1.
                if (user.Length > 0)
                    clean = System.Text.RegularExpressions.Regex.Replace(clean,
                        @"([\/]Users[\/])" + System.Text.RegularExpressions.Regex.Escape(user) + @"(?=[\/\""\s]|$)",
                        "$1<user>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // A file is rewritten only when something in it changed.
                if (clean != text) File.WriteAllText(f, clean);
            }
        } catch { }
    }

    // ------------------------------------------------------- title bar

    Rectangle TitleButtonRect(int i) { return new Rectangle(ClientSize.Width - (2 - i) * 46, 0, 46, TitleH); }

    /// <summary>
    /// Index 0 and 1 are the two 46-pixel buttons at the right of the title strip, 0 at width-92
    /// and 1 at width-46; -1 means neither was hit.
    /// </summary>
    int TitleButton(Point p) {
        for (int i = 0; i < 2; i++) if (TitleButtonRect(i).Contains(p)) return i;
        return -1;
    }

    protected override CreateParams CreateParams {
        get {
            // OR-ing keeps every style the base form sets and adds these two bits.
            CreateParams cp = base.CreateParams;
            cp.Style |= 0x000A0000;   // WS_SYSMENU | WS_MINIMIZEBOX
            return cp;
        }
    }

    // ---------------------------------------------------------------

    // the two switches, bottom-left
    Rectangle SwitchRect(int i) { return new Rectangle(12 + i * 36, ClientSize.Height - 37, 26, 26); }

    /// <summary>
    /// The switches are 26-pixel squares at x 12 and 48, 37 pixels above the bottom edge; -1 means
    /// neither was hit.
    /// </summary>
    int SwitchAt(Point p) {
        for (int i = 0; i < 2; i++) if (SwitchRect(i).Contains(p)) return i;
        return -1;
    }
}
