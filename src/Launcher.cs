using System;
using System.Drawing;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Linq;

internal partial class Launcher : Form
{
    private static string Utf8(IntPtr s)
    {
        if (s == IntPtr.Zero) return "";
        int n = 0;
        while (n < 200 && Marshal.ReadByte(s, n) != 0) n++;
        byte[] b = new byte[n];
        Marshal.Copy(s, b, 0, n);
        return Encoding.UTF8.GetString(b); // the names of controllers are not ASCII
    }

    // A controller announces a name with any character; only the letters, digits and dashes are kept.
    private static string PadShown(string name)
    {
        var sb = new StringBuilder();
        foreach (char ch in name.ToUpperInvariant())
            if (ch < 128 && (char.IsLetterOrDigit(ch) || ch == ' ' || ch == '-' || ch == '+')) sb.Append(ch);
        string r = sb.ToString().Trim();
        return r == "" ? "CONTROLLER" : (r.Length > 30 ? r.Substring(0, 30).TrimEnd() : r);
    }

    // The buttons read when needed, through XInput (Windows' own interface) and SDL (any other).
    private int PadMask()
    {
        // -1 means no controller at all; 0 means one is connected with nothing pressed. Bits 0 to
        // 15 are the XInput button word, bit 16 is the left trigger and bit 17 the right.
        int mask = -1;
        string name = null;
        // Windows' own interface
        for (int i = 0; i < 4; i++)
        {
            XInputState st = default(XInputState);
            int r;
            // xinput picks the library: 0 tries XInput 1.4, 1 tries XInput 9.1.0, and any other
            // value yields a nonzero result, so every slot reads as not connected. When a call
            // throws, xinput moves on and i-- retries the same slot with the next library.
            try { r = (xinput == 0 ? XInputGetState14(i, out st) : xinput == 1 ? XInputGetState910(i, out st) : ~0); }
            catch (Exception) { xinput++; i--; continue; }  // this copy of Windows lacks XInput 1.4
            if (r != 0) continue; // not connected
            if (mask < 0) mask = 0;
            // 64 of the 0 to 255 trigger range is about a quarter of travel. The SDL checks below
            // use 8191 of 32767 for the same share.
            mask |= st.buttons | (st.lt > 64 ? 1 << 16 : 0) | (st.rt > 64 ? 1 << 17 : 0);
            name = "CONTROLLER";
        }
        // any other: PlayStation, Nintendo, or no XInput over the pad at all
        if (SdlStart())
        {
            try
            {
                SDL_UpdateGamepads();
                int n; IntPtr list = SDL_GetGamepads(out n);
                if (list != IntPtr.Zero)
                {
                    for (int i = 0; i < n; i++)
                    {
                        // The list holds 32-bit ids, 4 bytes apart.
                        uint id = (uint)Marshal.ReadInt32(list, 4 * i);
                        // Opened pads stay in sdlPads between calls, so each id is opened only
                        // once.
                        if (!sdlPads.ContainsKey(id)) { IntPtr p = SDL_OpenGamepad(id); if (p != IntPtr.Zero) sdlPads[id] = p; }
                    }
                    SDL_free(list);
                }
                string sname = null;
                // The keys are copied because disconnected pads are removed from sdlPads inside
                // the loop.
                foreach (uint id in sdlPads.Keys.ToList())
                {
                    IntPtr p = sdlPads[id];
                    if (!SDL_GamepadConnected(p)) { SDL_CloseGamepad(p); sdlPads.Remove(id); continue; }
                    if (mask < 0) mask = 0;
                    // PadSdl and PadXInput are parallel arrays, so an SDL pad sets the same bits
                    // as an XInput one. A negative PadSdl entry has no SDL button and is skipped.
                    for (int i = 0; i < PadSdl.Length; i++) if (PadSdl[i] >= 0 && SDL_GetGamepadButton(p, PadSdl[i])) mask |= PadXInput[i];
                    if (SDL_GetGamepadAxis(p, 4) > 8191) mask |= 1 << 16;
                    if (SDL_GetGamepadAxis(p, 5) > 8191) mask |= 1 << 17;
                    if (sname == null) sname = Utf8(SDL_GetGamepadName(p));
                }
                // Any connected SDL pad overrides the XInput name. An empty SDL name becomes
                // CONTROLLER.
                if (sname != null) name = sname != "" ? sname : "CONTROLLER";
            }
            catch (Exception) { SdlStop(); sdl = 2; } // the library is there but will not start
        }
        padName = name;
        return mask;
    }

    // The controller is read only while its buttons are being mapped.
    private void PollPad()
    {
        // Leaving the Controls screen, or mapping keys, stops SDL.
        if (page != 6 || !mapPad) { SdlStop(); return; }
        if (capture < 0)
        {
            // Between assignments the pad is checked every 16 ticks, for the hint line only.
            if (++padIdle < 16) return;
            padIdle = 0;
            // The hint is read before and after PadMask, so a change caused by the new reading can
            // be seen.
            string h = MapHint;
            PadMask();
            // Repaint only when the hint that is shown has changed.
            if (message == h && MapHint != h) { message = MapHint; Invalidate(); }
        }
        else
        {
            int m = PadMask();
            // padPrev is cleared while no pad is present, so a button still held when a pad
            // returns counts as fresh. The no-pad notice does not replace a duplicate warning.
            if (m < 0) { padPrev = 0; if (message != NoPadMessage && dupAction < 0) { message = NoPadMessage; Invalidate(); } return; }
            if (message == NoPadMessage) { message = PadAsk(capture); Invalidate(); }
            // Only buttons newly down since the last poll count, so a held button assigns once.
            // Example: padPrev 0x1000, m 0x3000 gives fresh 0x2000.
            int fresh = m & ~padPrev;
            padPrev = m;
            if (fresh == 0) return;
            // When several are pressed together, the lowest index in PadXInput wins, and only one
            // assignment is made per poll.
            for (int i = 0; i < PadXInput.Length; i++) if ((fresh & PadXInput[i]) != 0) { SetPad(PadNames[i]); break; }
        }
    }

    // Controls rows: the seven-row list scrolls at its edges and the selection wraps at the ends.
    private void MapMove(int d)
    {
        int n = MapCount;
        if (d > 0)
        {
            // Rows 0 to 6 show actions and 7 to 9 are RESET, APPLY and BACK. Down at row 6 scrolls
            // while actions remain below, and BACK wraps to the top with the scroll reset.
            if (sel == 6 && mapScroll + MapVisible < n) mapScroll++;
            else if (sel == 9) { sel = 0; mapScroll = 0; }
            else sel++;
        }
        else
        {
            // Up at row 0 scrolls while possible, then wraps to BACK without changing the scroll.
            if (sel == 0 && mapScroll > 0) mapScroll--;
            else if (sel == 0) sel = 9;
            else sel--;
        }
        dupAction = -1; dupName = null;
        Invalidate();
    }

    // The input mapping: lists more actions than its seven rows can show.
    private void MapScroll(int d)
    {
        // With fewer than seven actions, MapCount - MapVisible is negative and the Max keeps the scroll at
        // 0. Example: 24 actions, scroll 15, +7 gives 17.
        mapScroll = Math.Max(0, Math.Min(MapCount - MapVisible, mapScroll + d));
        Invalidate();
    }

    private void OnMapKey(KeyEventArgs e)
    {
        if (capture >= 0)
        {
            // While capturing, every key goes to the capture, including the arrows and Escape.
            CaptureKey(e.KeyData, 0L);
            e.Handled = true;
            return;
        }
        int a = MapAction(sel);
        if (e.KeyCode == Keys.Down) MapMove(1);
        else if (e.KeyCode == Keys.Up) MapMove(-1);
        else if (e.KeyCode == Keys.PageDown) MapScroll(MapVisible);
        else if (e.KeyCode == Keys.PageUp) MapScroll(-MapVisible);
        // on a controller, left and right cycle the button of the selected row
        else if ((e.KeyCode == Keys.Left || e.KeyCode == Keys.Right) && mapPad && a >= 0)
            CyclePad(a, e.KeyCode == Keys.Left ? -1 : 1);
        else if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space || e.KeyCode == Keys.X) ChooseMap(sel);
        else if (e.KeyCode == Keys.Escape) ChooseMap(9); // Escape acts like BACK
    }

    // A click on a Controls row picks the row; on a controller the arrows either side of the button cycle it.
    private void ClickMap(int row, int x)
    {
        if (capture >= 0) { CancelCapture(); return; } // waiting for a key or a button: the click stops there
        int a = MapAction(row);
        Rectangle vr = valueRects[row];
        // The value box counts 10 px wider on each side. Its left half steps back and its right
        // half steps forward.
        if (mapPad && a >= 0 && vr.Width > 0 && x >= vr.X - 10 && x <= vr.Right + 10)
        {
            sel = row;
            CyclePad(a, x < vr.X + vr.Width / 2 ? -1 : 1);
        }
        else ChooseMap(row);
    }

    // The bottom rows: RESET restores the standard assignment, APPLY saves it, BACK leaves.
    private void ChooseMap(int row)
    {
        sel = row;
        int a = MapAction(row);
        if (a >= 0) { StartCapture(a); return; } // press the new one
        PlayClick();
        if (row == 7)
        {
            // Taken before the reset, so the message can tell whether anything changed.
            bool wasStd = MapStandard;
            // Only the set being edited is reset. The pad set has 16 entries.
            for (int i = 0; i < MapNames.Length; i++) if (!mapPad) mapKeys[i] = KeyStart[i];
            for (int i = 0; i < PadActions; i++) if (mapPad) mapPads[i] = PadNames[i];
            dupAction = -1; dupName = null;
            message = wasStd ? "THESE ARE ALREADY THE STANDARD " + (mapPad ? "BUTTONS" : "KEYS")
                             : "STANDARD " + (mapPad ? "BUTTONS" : "KEYS") + " BACK  ·  APPLY TO SAVE THEM";
            Invalidate();
        }
        else if (row == 8 && MapChanged)
        {
            try
            {
                if (mapPad)
                    for (int i = 0; i < PadActions; i++) WriteIni("pad_" + MapNames[i], mapPads[i] == PadNames[i] ? null : mapPads[i]);
                else
                    for (int i = 0; i < MapNames.Length; i++) WriteIni("key_" + MapNames[i], mapKeys[i] == KeyDefaults[i] ? null : mapKeys[i]);
            }
            catch (Exception) { message = "COULD NOT SAVE THE SETTINGS  ·  THE FOLDER MAY BE READ-ONLY: MOVE THE GAME TO DOCUMENTS"; Invalidate(); return; }
            CloseMap((mapPad ? "CONTROLLER" : "KEYBOARD") + " SAVED  ·  USED FROM THE NEXT PLAY");
        }
        else CloseMap(row == 9 && MapChanged ? "NOT SAVED  ·  THE " + (mapPad ? "BUTTONS" : "KEYS") + " STAY AS THEY WERE" : "");
    }

    // The Controls line of an action: its standard key, its fixed role, or where it lies on the pad.
    private string MapDescribe(int a)
    {
        if (capture == a)
            return mapPad ? "PRESS A BUTTON  ·  ESC CANCELS" : "KEY OR MOUSE BUTTON";
        if (mapPad)
        {
            // With swap on, actions 0 and 1 show the swap note instead of a button.
            if (swap && a <= 1) return "SWAPPED IN THE GAME (BUTTONS ROW)";
            // A name that is not in PadNames shows nothing.
            int i = Array.IndexOf(PadNames, mapPads[a]);
            return i >= 0 ? PadPlaces[i] : "";
        }
        // On the keyboard, actions 12 and up have fixed roles. The others show their standard key
        // only after it has been changed.
        if (a >= 12 && a <= 15) return "D-PAD: MENUS, AND IT MOVES TOO";
        if (a >= 16 && a <= 19) return "LEFT STICK: MOVE";
        if (a == 20) return "HOLD TO WALK, NOT RUN";
        if (a >= 21) return "RIGHT STICK: CAMERA";
        return mapKeys[a] != KeyStart[a] ? "STANDARD: " + KeysLabel(KeyStart[a]) : "";
    }

    // The Controls screen: seven action rows, then RESET, APPLY and BACK.
    private void PaintMap(Graphics g, Brush gold, Brush bone, Brush ash, Brush ashText, Brush dimGold)
    {
        bool keep = MapChanged;
        for (int i = 0; i < MapRowSlots.Length; i++)
        {
            Rectangle b = mapBoxes[i];
            int a = MapAction(i);
            // APPLY is drawn dim when nothing changed.
            bool here = i == sel, live = i != 8 || keep;
            if (here) Highlight(g, b, live, gold);
            string name = a >= 0 ? MapItems[a] : (i == 7 ? "RESET" : (i == 8 ? "APPLY" : "BACK"));
            string key = a >= 0 ? MapLatin[a] : (i == 7 ? "RESTITVE" : (i == 8 ? "CONFIRMA" : "REDI"));
            string what = a >= 0 ? MapDescribe(a) : (i == 7 ? (mapPad ? "THE STANDARD BUTTONS" : "THE STANDARD KEYS")
                                         : (i == 8 ? (keep ? "SAVE FOR THE NEXT PLAY" : "NOTHING CHANGED")
                                         : (keep ? "WITHOUT SAVING" : "")));
            Spaced(g, name, rowFont, live ? (here ? gold : bone) : ash, b.X + 6, b.Y + 6, 2);
            // Cleared on every paint, so RESET, APPLY and BACK keep a zero width. ClickMap and the
            // page click test that width.
            valueRects[i] = Rectangle.Empty;
            if (a >= 0)
            {
                string vtxt = capture == a ? "· · ·" : (mapPad ? "‹ " + MapValueLabel(a) + " ›" : MapValueLabel(a));
                int vw = (int)SpacedWidth(g, vtxt, valueFont, 2);
                // stay clear of the name
                int vx = Math.Max(b.Right - 6 - vw, b.X + 6 + (int)SpacedWidth(g, name, rowFont, 3) + 14);
                valueRects[i] = new Rectangle(vx, b.Y, vw, b.Height);
                Spaced(g, vtxt, valueFont, here || capture == a ? gold : bone, vx, b.Y + 9, 2);
            }
            Spaced(g, key + (what != "" ? "  ·  " + what : ""), latinFont, live ? dimGold : ashText, b.X + 8, b.Y + 29, 2);
        }
        // The 7-row list has arrows when the wheel can still move.
        Rectangle t0 = mapBoxes[0], last = mapBoxes[6];
        if (mapScroll > 0) g.FillPolygon(dimGold, new PointF[] { new PointF(426, t0.Y + 13), new PointF(432, t0.Y + 5), new PointF(438, t0.Y + 13) });
        if (mapScroll + MapVisible < MapCount) g.FillPolygon(dimGold, new PointF[] { new PointF(426, last.Y + 21), new PointF(432, last.Y + 29), new PointF(438, last.Y + 21) });
    }

    // Each Debug flag is saved as 1 under its own key.
    private bool SavedDbg(int i) { return ReadIni(DKeys[i]) == "1"; }
    // The saved diagnostics panel flag.
    private bool SavedDbgPanel { get { return SavedDbg(DPanel); } }
    // The saved free camera flag.
    private bool SavedDbgFreecam { get { return SavedDbg(DFreecam); } }
    // Whether any Debug flag is saved on.
    private bool DebugOn { get { for (int i = 0; i < DKeys.Length; i++) if (SavedDbg(i)) return true; return false; } }

    // Whether the Debug page differs from the saved flags.
    private bool DebugChanged { get { for (int i = 0; i < DKeys.Length; i++) if (dbg[i] != SavedDbg(i)) return true; return false; } }

    // The cheats of the saved flags, joined by commas.
    private string DebugCheats()
    {
        var on = new List<string>();
        // An empty cheat means the flag adds no cheat.
        for (int i = 0; i < DKeys.Length; i++) if (DCheats[i] != "" && SavedDbg(i)) on.Add(DCheats[i]);
        return string.Join(",", on.ToArray());
    }

    // The Debug page opens with the saved flags.
    private void OpenDebug()
    {
        PlayClick();
        page = 5;
        // The page is reloaded from the saved flags on every opening, so toggles left unsaved
        // earlier are dropped.
        for (int i = 0; i < dbg.Length; i++) dbg[i] = SavedDbg(i);
        sel = 0; hover = -1;
        message = DebugWarning;
        armed = -1;
        Invalidate();
    }

    // settings.ini is the game's own file.
    private string GamePath { get { return Path.Combine(dir, "settings.ini"); } }

    // Read a volume from settings.ini, and fall back to five when a key is missing or invalid.

    private int ReadGameVol(string key)
    {
        try
        {
            foreach (string ln in File.ReadAllLines(GamePath))
                if (ln.StartsWith(key + "="))
                {
                    int v;
                    // The first line with a valid 0 to 10 value wins. Example: "bgm=12" is skipped
                    // and "bgm= 7" gives 7.
                    if (int.TryParse(ln.Substring(key.Length + 1).Trim(), out v) && v >= 0 && v <= 10) return v;
                }
        }
        catch (Exception) { }
        return 5;
    }

    // Writes both volume keys when either is missing from settings.ini.
    private void EnsureGameVols()
    {
        try
        {
            bool hasMusic = false, hasSound = false;
            if (File.Exists(GamePath))
                foreach (string ln in File.ReadAllLines(GamePath))
                {
                    if (ln.StartsWith("bgm=")) hasMusic = true;
                    else if (ln.StartsWith("se=")) hasSound = true;
                }
            // Rewriting with the values read keeps a valid existing one and fills the missing one
            // with 5.
            if (!hasMusic || !hasSound) WriteGameVols(ReadGameVol("bgm"), ReadGameVol("se"));
        }
        catch (Exception) { }
    }

    // Replace only bgm and se so other settings.ini comments and content stay untouched.
    private void WriteGameVols(int bgm, int se)
    {
        var lines = new List<string>();
        if (File.Exists(GamePath))
            foreach (string ln in File.ReadAllLines(GamePath))
                if (!ln.StartsWith("bgm=") && !ln.StartsWith("se=")) lines.Add(ln);
        lines.Add("bgm=" + bgm);
        lines.Add("se=" + se);
        File.WriteAllLines(GamePath, lines.ToArray());
    }

    // Menu UI sounds and background ash persist independently from gameplay audio.
    private bool SavedMenuSnd { get { return ReadIni("menu_sounds") != "0"; } }
    private bool SavedAsh { get { return ReadIni("background") != "0"; } }
    private bool SavedSmooth { get { return ReadIni("smoothaudio") != "0"; } }
    // The VU1 engine: ours (0), the other one (1), or both compared (2).
    private int SavedVu1 { get { string v = ReadIni("vu1engine"); return v == "nostro" ? 0 : (v == "confronto" ? 2 : 1); } }
    // An unset or invalid value falls back to entry 6.
    private int SavedUpFix { get { int v; return int.TryParse(ReadIni("upscalefix"), out v) && v >= 0 && v < UpNames.Length ? v : 6; } }
    private bool SavedTimings { get { return ReadIni("timings") == "1"; } }

    // The live switches for menu sounds and falling ash.
    private bool UseSnd { get { return liveSnd; } }
    private bool UseAsh { get { return liveAsh; } }

    // The rows of the current page.
    private string[] PageItems { get { return page == 1 ? GItems : page == 2 ? OItems : page == 3 ? MItems : page == 4 ? CItems : page == 5 ? DItems : page == 6 ? MapRowSlots : page == 7 ? TItems : Items; } }
    // The game folder holds launcher.ini; writes use the same directory.
    private string IniPath { get { return Path.Combine(dir, "launcher.ini"); } }

    // The row boxes of the current page.
    private Rectangle[] PageBoxes { get { return page == 1 ? graphicsBoxes : page == 5 ? debugPageBoxes : (page == 4 || page == 2 ? optionsBoxes : (page == 6 ? mapBoxes : menuBoxes)); } }
    // The row boxes of each layout.
    private Rectangle[] menuBoxes = new Rectangle[Items.Length];
    private Rectangle[] debugPageBoxes = new Rectangle[DItems.Length];
    private Rectangle[] graphicsBoxes = new Rectangle[GItems.Length];
    private Rectangle[] mapBoxes = new Rectangle[10];
    private Rectangle[] optionsBoxes = new Rectangle[Math.Max(Math.Max(DItems.Length, GItems.Length), CItems.Length)];
    private DateTime modsCountedAt = DateTime.MinValue;
    private Launcher()
    {
        sel = 0; hover = -1; message = ""; page = 0; mouseLook = true; mouseSpeed = 5; capture = -1; dupAction = -1;
        mapKeys = new string[MapNames.Length]; savedKeys = new string[MapNames.Length];
        mapPads = new string[PadActions]; savedPads = new string[PadActions]; swallow = Keys.None;
        sdlPads = new System.Collections.Generic.Dictionary<uint, IntPtr>();
        dbg = new bool[10]; armed = -1;
        bgmVol = 5; seVol = 5; menuSnd = true; ashOn = true; smooth = true;
        liveSnd = true; liveAsh = true; toggleDir = 1; valueRects = new Rectangle[12];
        mods = true; scale = 3; api = 1; vsync = true; vignette = true; nopost = true; fov = 100; // shipped default
        // Files are found beside the executable whatever the working directory.
        dir = AppDomain.CurrentDomain.BaseDirectory; // fixed while Explorer or NSIS passes another cwd
        Text = "Shadow of Rome Recompiled " + Version;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        FormBorderStyle = FormBorderStyle.None;
        // A 34 px band for the drawn title bar sits above the 540 px content; Hit subtracts it.
        ClientSize = new Size(960, TitleH + 540);   // content stays in the same place without a title bar

        // Ash falls on a 40 ms timer, which also keeps the fire up to date.
        for (int i = 0; i < Cinders.Length; i++) { Cinders[i] = NewAsh(); Cinders[i].Y = (float)(rnd.NextDouble() * 540); }
        var t = new Timer { Interval = 40 };

        // The fire updates even when minimized or with ash off. Ash steps and repaints only when
        // it can be seen.
        t.Tick += AshTick;

        t.Start();
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        DoubleBuffered = true;
        KeyPreview = true;
        // The first installed of these engraved serifs, else Georgia.
        string face = FirstFont("Trajan Pro", "Cinzel", "Perpetua Titling MT", "Copperplate Gothic Light", "Georgia");
        titleFont = new Font(face, 40, FontStyle.Regular);
        subFont = new Font(face, 10, FontStyle.Regular);
        itemFont = new Font(face, 18, FontStyle.Regular);
        rowFont = new Font(face, 13, FontStyle.Regular);
        latinFont = new Font(face, 8.5f, FontStyle.Regular);
        valueFont = new Font(face, 11, FontStyle.Regular);
        smallFont = new Font("Segoe UI", 8.5f);
        string logoPath = Path.Combine(dir, "logo.png");

        if (File.Exists(logoPath))
        {

            // The image is copied and the source disposed, so logo.png is not left locked.
            using (Image src = Image.FromFile(logoPath)) logo = new Bitmap(src);
        }

        for (int i = 0; i < Items.Length; i++)
            menuBoxes[i] = new Rectangle(90, 150 + i * 46, 330, 42);

        for (int i = 0; i < GItems.Length; i++)
            graphicsBoxes[i] = new Rectangle(90, 124 + i * 29, 330, 29);

        for (int i = 0; i < mapBoxes.Length; i++)
            mapBoxes[i] = new Rectangle(90, 130 + i * TitleH, 330, TitleH);   // the title-bar height
        for (int i = 0; i < debugPageBoxes.Length; i++)
            debugPageBoxes[i] = new Rectangle(90, 124 + i * 28, 330, 28);   // ten toggles
        for (int i = 0; i < optionsBoxes.Length; i++)
            optionsBoxes[i] = new Rectangle(90, 126 + i * 31, 330, 31);   // Options and Controls

        // Dragging the title bar outside its buttons moves the window.
        MouseDown += DragDown;

        MouseUp += ClearEat;

        // The title buttons and the switches light up under the mouse.
        MouseLeave += TitleLeave;
        MouseMove += TitleMove;
        MouseMove += SwitchMove;
        // The hovered row also becomes the selection, unless a key is being assigned.
        MouseMove += ItemMove;

        // The wheel can be assigned; on the Controls screen it scrolls the list.
        MouseWheel += WheelMove;
        // The controller keeps polling, because its buttons arrive nowhere else.
        var pad = new Timer { Interval = 30 };

        pad.Tick += PadTick;

        pad.Start();
        // A click goes to the title buttons, the switches or the rows.
        MouseClick += ClickUp;

        KeyDown += OnKey;
    }

    // The first of the names that is installed, else Georgia.
    private static string FirstFont(params string[] names)
    {
        // The order of the names decides the winner, not the order of the installed families.
        using (var fc = new System.Drawing.Text.InstalledFontCollection())
            foreach (string n in names)
                foreach (FontFamily f in fc.Families) if (f.Name == n) return n;
        return "Georgia";
    }
    // The row box under the cursor, -1 when none.
    private int Hit(Point p)
    {
        // Point is a struct, so only this copy moves.
        p.Offset(0, -TitleH);   // the boxes start below the title bar
        int n = PageItems.Length;
        for (int i = 0; i < n; i++)
            if (PageBoxes[i].Contains(p)) return i;
        return -1;
    }
    private void OnKey(object s, KeyEventArgs e)
    {
        if (page == 1) { OnGraphicsKey(e); return; }
        if (page == 6) { OnMapKey(e); return; }
        if (page >= 2) { OnSmallKey(e); return; }
        // Ctrl+D works only on the main menu.
        if (e.Control && e.KeyCode == Keys.D) { OpenDebug(); debugFromOptions = false; return; }
        if (e.KeyCode == Keys.Down) { sel = (sel + 1) % Items.Length; message = ""; Invalidate(); }
        else if (e.KeyCode == Keys.Up) { sel = (sel + Items.Length - 1) % Items.Length; message = ""; Invalidate(); }
        else if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space || e.KeyCode == Keys.X) Choose(sel);
        else if (e.KeyCode == Keys.Escape) Close();
    }

    // The click and the key go through here.
    private void Choose(int i)
    {
        PlayClick();
        // Rows are told apart by their label text, and a row not marked Ready only shows a notice.
        if (Items[i] == "QUIT") Close();
        else if (!Ready[i]) { message = Items[i] + " - COMING SOON"; Invalidate(); }
        else if (Items[i] == "GRAPHICS") OpenGraphics();
        else if (Items[i] == "CONTROLS") { page = 4; swap = SavedSwap; invY = SavedInvY; invX = SavedInvX; mouseLook = SavedMouseLook; mouseSpeed = SavedMouseSpeed; mouseInvY = SavedMouseInvY; toggleBtn = SavedToggle; CountChanged(); sel = 0; hover = -1; message = ControlsNote; Invalidate(); }
        else if (Items[i] == "OPTIONS" || Items[i] == "MODS")
        {
            page = Items[i] == "OPTIONS" ? 2 : 3;
            // Each opening loads the saved values into the working fields. The menu switches use
            // their live state.
            full = SavedFull; bgmVol = ReadGameVol("bgm"); seVol = ReadGameVol("se");
            menuSnd = liveSnd; ashOn = liveAsh; smooth = SavedSmooth;
            mods = SavedMods; reshade = SavedReshade; texDump = SavedTexDump;
            sel = 0; hover = -1; message = "";
            Invalidate(); return;
        }
        else Play();
    }

    // The GPU renderer is there when its library is.
    private bool GpuInstalled { get { return File.Exists(Path.Combine(dir, "sor-gs.dll")); } }
    /// <summary>
    /// Any value but "cpu" means the GPU renderer, but only while its library is present.
    /// </summary>
    private bool SavedGpu { get { return GpuInstalled && ReadIni("graphics") != "cpu"; } }
    private int SavedApi { get { int v; return int.TryParse(ReadIni("api"), out v) && v >= 1 && v <= 3 ? v : 2; } }
    /// <summary>
    /// A value not listed in Scales falls back to 4.
    /// </summary>
    private int SavedScale { get { int v; return int.TryParse(ReadIni("scale"), out v) && Array.IndexOf(Scales, v) >= 0 ? v : 4; } }
    // Only the one that can clamp to 16:9 keeps a wider screen; on the rest it reads as 16:9 and writes back as one.
    private int SavedWide { get { string v = ReadIni("screen"); int t = v == "16:9" ? 1 : (v == "21:9" || v == "32:9") ? 2 : v == "4:3" ? 0 : 1; return t == 2 && !SavedGpu ? 1 : t; } }
    // Fullscreen borderless, under either spelling.
    private bool SavedFull { get { string v = ReadIni("display"); return v == "fullscreen" || v == "full"; } }
    private bool SavedMods { get { return ReadIni("mods") != "0"; } }
    private bool SavedTexDump { get { return ReadIni("texdump") == "1"; } }
    private bool SavedReshade { get { return ReadIni("reshade") == "1"; } }
    // The rest of the Graphics page; an unset or invalid value gives the shipped default.
    private bool Saved60 { get { return ReadIni("framerate") != "50"; } }
    private bool SavedVsync { get { return ReadIni("vsync") != "0"; } }
    private int SavedSharp { get { int v; return int.TryParse(ReadIni("sharpness"), out v) && v >= 0 && v <= 2 ? v : 0; } }
    private bool SavedFxaa { get { return ReadIni("antialiasing") == "fxaa"; } }
    private bool SavedOsd { get { return ReadIni("osd") == "1"; } }
    private bool SavedVignette { get { return ReadIni("vignette") != "0"; } }
    private bool SavedNoPost { get { return ReadIni("nopost") != "0"; } }
    private int SavedFov { get { int v; return int.TryParse(ReadIni("fov"), out v) && Array.IndexOf(Fovs, v) >= 0 ? v : 100; } }
    // The Controls page.
    private bool SavedSwap { get { return ReadIni("swap") == "1"; } }
    private bool SavedInvY { get { return ReadIni("invert_y") == "1"; } }
    private bool SavedInvX { get { return ReadIni("invert_x") == "1"; } }
    private bool SavedMouseLook { get { return ReadIni("mouse_look") != "0"; } }
    private int SavedMouseSpeed { get { int v; return int.TryParse(ReadIni("mouse_speed"), out v) && v >= 1 && v <= 10 ? v : 5; } }
    private bool SavedMouseInvY { get { return ReadIni("mouse_invert_y") == "1"; } }
    private int SavedToggle { get { int v; return int.TryParse(ReadIni("toggle"), out v) && v >= 0 && v < ToggleNames.Length ? v : 0; } }

    // An earlier ReShade layer kept a private copy beside the game, registered as a Vulkan implicit layer
    // by the path of its manifest; both go. "" when nothing is left, else what to delete by hand.
    private string RemoveOldReshadeCopy()
    {
        string copy = Path.Combine(dir, "reshade-layer"), manifest = Path.Combine(copy, "ReShade64.json"), left = "";
        try
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Khronos\Vulkan\ImplicitLayers", true))
                if (k != null && k.GetValue(manifest) != null) k.DeleteValue(manifest);
        }
        catch (Exception) { left = "THE VALUE " + manifest + " IN HKEY_CURRENT_USER\\SOFTWARE\\KHRONOS\\VULKAN\\IMPLICITLAYERS"; }
        try { if (Directory.Exists(copy)) Directory.Delete(copy, true); }
        catch (Exception) { left += (left != "" ? " AND " : "") + "THE FOLDER " + copy; }
        return left == "" ? "" : "AN OLD RESHADE COPY IS STILL THERE  ·  DELETE " + left;
    }
}
