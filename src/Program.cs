/*
 * Builds the launcher window's menu tables and its key and controller remapping page. The static
 * constructor fills the label tables, which line up by index, along with the scancode-name lookup,
 * the button masks and two synthetic UI sounds. OpenMap copies the saved bindings into working
 * arrays, and StartCapture arms one action. Key messages, mouse clicks, wheel notches and CyclePad
 * then write into those arrays through SetKey and SetPad, which warn on a clash and swap on a
 * repeated press. MapChanged and MapStandard compare the working arrays with the loaded and the
 * default bindings, and CloseMap returns to page 4 and recounts the changes. Controller access
 * goes through SDL3 once SdlStart succeeds, with XInput entry points declared beside it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal partial class Launcher : Form
{
    const string Version = "2.9.5";
    const string ControlsNote = "BUTTONS, VERTICAL AND HORIZONTAL ARE FOR THE CONTROLLER ONLY";
    /// <summary>
    /// Only the first 16 MapNames entries, the face, shoulder, system, stick-click and D-pad
    /// buttons, can be bound on the controller; the eight stick and walk actions after them appear
    /// only on the keyboard map.
    /// </summary>
    const int PadActions = 16;
    /// <summary>
    /// Number of action rows the remap page shows at once; MapAction turns rows 0 to 6 into
    /// mapScroll + row.
    /// </summary>
    const int MapVisible = 7;
    const string NoPadMessage = "NO CONTROLLER FOUND  ·  CONNECT IT, OR PRESS ESC AND CHOOSE THE BUTTON WITH ‹ ›";
    const string SdlDll = "SDL3.dll";
    /// <summary>
    /// Indexes into DItems: 6 is FREE CAMERA, 7 WIREFRAME VIEW, 8 ENGINE PANEL and 9 ACTOR LIST.
    /// </summary>
    const int DFreecam = 6, DWire = 7, DPanel = 8, DActors = 9;
    const string DebugWarning = "USE A SEPARATE SAVE  ·  SOME OPTIONS CHANGE IT FOR GOOD";
    /// <summary>
    /// Largest resolution factor, equal to the last entry of Scales.
    /// </summary>
    const int MaxScale = 8;
    const string ReleasesApi = "https://api.github.com/repos/exampledev/shadow-of-rome-recompiled/releases/latest";
    const string PostHint = "CLEAN: THE WATER AND THE FADES STAY  ·  IDEA BY RIVERSTONE, USED WITH PERMISSION";
    const string EuropeanElfSha1 = "e56561c4b73fd6e01f63c1157bb7ce457fdb65d0";
    const string AmericanElfSha1 = "81f3edb4fa877ce9dedc8d23b20f6a8265c2e055";
    const string CodeSha1 = "2f4875d1b072d591578a7b04c980e9aaab8e66e8";
    const int SectorListsFrom = 3519136, SectorListsTo = 3524784;
    /// <summary>
    /// Items, Latin and Ready line up by index, one entry per main-menu row; the static constructor
    /// sets every Ready flag to true.
    /// </summary>
    static readonly string[] Items = { "NEW GAME", "OPTIONS", "GRAPHICS", "CONTROLS", "MODS", "QUIT" };
    static readonly string[] Latin = { "INFINITUM", "OPTIONES", "SPECTACULUM", "IMPERIVM", "MODA", "EXI" };

    const int TitleH = 34;
    static readonly bool[] Ready = new bool[Items.Length];
    int sel = 0, hover = -1;
    string message = "USE THE ARROW KEYS  ·  ENTER TO PICK  ·  ESC TO QUIT";

    int page = 0;

    /// <summary>
    /// Each menu pair, here and in the M, T, C, D and G tables, holds the English label and its
    /// Latin subtitle at the same index.
    /// </summary>
    static readonly string[] OItems = { "DISPLAY", "BGM VOLUME", "SE VOLUME", "SMOOTH AUDIO", "SPEED TESTS", "DEBUG", "APPLY", "BACK" };
    static readonly string[] OLatin = { "FENESTRA", "BGM", "SE", "SONI", "PROBATIO", "INSPECTIO", "CONFIRMA", "REDI" };

    static readonly string[] MItems = { "MODS", "RESHADE", "TEXTURE DUMP", "APPLY", "BACK" };
    static readonly string[] MLatin = { "MODA", "FUCUS", "EXEMPLA", "CONFIRMA", "REDI" };

    static readonly string[] TItems = { "VU1 ENGINE", "TIMINGS", "UPSCALE FIX", "APPLY", "BACK" };
    static readonly string[] TLatin = { "MACHINA", "TEMPORA", "CORRECTIO", "CONFIRMA", "REDI" };
    static readonly string[] CItems = { "KEYBOARD", "CONTROLLER", "BUTTONS", "VERTICAL", "HORIZONTAL", "MOUSE LOOK", "MOUSE SPEED", "MOUSE Y", "TOGGLE", "APPLY", "BACK" };
    static readonly string[] CLatin = { "CLAVES", "MANVS", "BOTULUS", "VERTICALIS", "INVERTE_VERTENDO", "OCULUS_VERTENDI", "VELOCITAS", "INVERTE_Y", "VICES", "CONFIRMA", "REDI" };
    /// <summary>
    /// DItems, DLatin, DKeys and DCheats line up by index for the ten toggles; APPLY and BACK at 10
    /// and 11 have no key or cheat entry.
    /// </summary>
    static readonly string[] DItems = { "MODDING", "BLACK BOX", "HOTSPOT MAP", "WIDE VIEW", "REGIONS + GRID", "TIME IN FRAMES", "FREE CAMERA", "WIREFRAME VIEW", "ENGINE PANEL", "ACTOR LIST", "APPLY", "BACK" };
    static readonly string[] DLatin = { "MODA", "TABULA", "POSITA", "LATITUDO", "PORTA", "TEMPORA", "CAMERA", "FIL", "PANELLUM", "AGENTES", "CONFIRMA", "REDI" };
    static readonly string[] DKeys = { "F6", "F9", "F10", "F11", "F-", "G-", "F8", "F7", "F12", "A-" };
    static readonly string[] DCheats;
    readonly bool[] dbg;
    int armed;
    bool debugFromOptions;

    bool mouseLook, mouseInvY;
    int mouseSpeed, toggleBtn;
    bool swap, invY, invX;

    static readonly string[] MapNames, MapItems, MapLatin, KeyDefaults;
    static string[] keyStart;
    static readonly string[] PadNames, PadLabels, PadPlaces;
    static readonly int[] PadXInput;
    static readonly string[] MapRowSlots;

    int bgmVol, seVol;
    bool menuSnd, ashOn, smooth, timings;
    int vu1Eng;
    static readonly string[] UpNames, UpHp, UpRs, UpMs, UpBl, UpNs;
    int upFix;
    bool liveSnd, liveAsh;
    int toggleDir;
    readonly Rectangle[] valueRects;
    bool full, mods;

    static readonly string[] GItems, GLatin;
    static readonly int[] Scales;
    bool hz60;
    static readonly string[] ScreenNames;
    int wide;
    bool useGpu;
    int scale, api;
    bool showOsd, vsync, vignette, nopost;
    int sharp;
    bool fxaa;
    static readonly int[] Fovs;
    int fov;

    readonly string dir;
    readonly Font titleFont, subFont, rowFont, itemFont, latinFont, smallFont, valueFont;
    readonly Image logo;
    static readonly Color Gold, Bone, Ash, AshText;

    bool reshade, texDump;
    static readonly string[,] Packs;
    static readonly string[] ToggleNames;
    int modTextures, modFilms;

    int updateState;
    string latestUrl, latestVersion;
    static readonly GameDisc[] GameDiscs;
    GameDisc gameDisc;

    static readonly StringFormat Typo;
    static readonly Random rnd;
    readonly Flake[] Cinders = new Flake[80];
    static readonly Random noise;
    static readonly IntPtr TickSound, ClickSound;
    int lastTickMs, lastSel, lastPage, lastScroll;
    bool skipTick;
    static GraphicsPath romePath;
    IntPtr fireOut;
    bool firePlaying;
    int titleHover = -1, switchHover = -1;
    static readonly string[] FirstStartIni;

    /// <summary>
    /// Runs once before the class is first used; the static readonly tables below can only be
    /// assigned here, and KeyStart, KeyLabel and CaptureKey all read them.
    /// </summary>
    static Launcher() {
        for (int i = 0; i < Ready.Length; i++) Ready[i] = true;
        Gold = Color.FromArgb(201, 162, 92); Bone = Color.FromArgb(240, 217, 168);
        Ash = Color.FromArgb(110, 96, 80); AshText = Color.FromArgb(110, 90, 50);
        Typo = TypoWithSpaces();
        rnd = new Random(); noise = new Random();
        // Two short UI sounds, each given to MakeSound as a length argument and a waveform in t:
        // the tick is a 2200-cycle sine damped by exp(-250t), and the click mixes 900 and 1800
        // cycles and is damped more slowly, by exp(-90t).
        TickSound = MakeSound(18, t => Math.Sin(2 * Math.PI * 2200 * t) * Math.Exp(-t * 250) * 0.25);
        ClickSound = MakeSound(45, t => (Math.Sin(2 * Math.PI * 900 * t) + 0.5 * Math.Sin(2 * Math.PI * 1800 * t)) * Math.Exp(-t * 90) * 0.3);
        // Settings for a first start in key=value form; KeyStart scans this list for lines that
        // begin with key_ and applies them over KeyDefaults.
        FirstStartIni = new[] { "graphics=gpu", "api=1", "scale=3", "vsync=1", "vignette=1", "nopost=1", "fov=100", "mods=1", "menu_sounds=1", "background=1" };

        GItems = new[] { "RENDERER", "RESOLUTION", "SHARPNESS", "ANTIALIASING", "SCREEN", "FRAME RATE", "VSYNC", "FPS COUNTER", "LOOK", "FIELD OF VIEW", "APPLY", "BACK" };
        GLatin = new[] { "PICTOR", "MAGNITUDO", "ACIES", "LENITAS", "FORMA", "CELERITAS", "CONCORDIA", "NUMERUS", "ASPECTUS", "CAMPUS", "CONFIRMA", "REDI" };
        Scales = new[] { 1, 2, 3, 4, 5, 6, 7, 8 };
        ScreenNames = new[] { "4:3", "16:9", "21:9" };
        Fovs = new[] { 100, 110, 120, 130 };

        // Upscale-fix presets, parallel: half-pixel offset, native scaling, round sprite, merge sprite, bilinear.
        UpNames = new[] { "OFF", "NORMAL", "SPECIAL", "AGGRESSIVE", "NATIVE", "NATIVE+", "FULL" };
        // FULL shares half-pixel value 4 with NATIVE and is the only preset that fills the last
        // three columns.
        UpHp = new[] { "", "1", "2", "3", "4", "5", "4" };
        UpNs = new[] { "", "0", "0", "0", "1", "1", "1" };
        UpRs = new[] { "", "", "", "", "", "", "1" };
        UpMs = new[] { "", "", "", "", "", "", "1" };
        UpBl = new[] { "", "", "", "", "", "", "1" };
        GameDiscs = new[] {
            new GameDisc("SLES-52950", "SLES_529.50", "game-eu.exe", "disc-eu", EuropeanElfSha1, "EUROPEAN"),
            new GameDisc("SLUS-20902", "SLUS_209.02", "game-us.exe", "disc-us", AmericanElfSha1, "AMERICAN") };
        // The texture packs under TexDir: { folder, file-name pattern of the dumps it takes }.
        Packs = new string[,] { { "replacements", "*.png" }, { "replacements", "*.dds" } };
        // The last four debug toggles, from free camera to actor list, have no cheat name.
        DCheats = new[] { "modding", "blackbox", "hotspots", "wideview", "regions", "frames", "", "", "", "" };

        // MapNames, MapItems, MapLatin and KeyDefaults line up by index, 24 entries each; the
        // first 16 also line up with PadNames, PadLabels, PadPlaces, PadXInput and PadSdl, which
        // is why PadNames[i] serves as the controller default for action i.
        MapNames = new[] { "CROSS", "CIRCLE", "SQUARE", "TRIANGLE", "L1", "R1", "L2", "R2", "SELECT", "START", "L3", "R3", "UP", "DOWN", "LEFT", "RIGHT",
            "LSTICK_UP", "LSTICK_DOWN", "LSTICK_LEFT", "LSTICK_RIGHT", "WALK", "RSTICK_LEFT", "RSTICK_RIGHT", "RSTICK_UP" };
        MapItems = new[] { "CROSS", "CIRCLE", "SQUARE", "TRIANGLE", "L1", "R1", "L2", "R2", "SELECT", "START", "L3", "R3", "D-PAD UP", "D-PAD DOWN", "D-PAD LEFT", "D-PAD RIGHT",
            "MOVE FORWARD", "MOVE BACK", "MOVE LEFT", "MOVE RIGHT", "WALK", "LOOK LEFT", "LOOK RIGHT", "LOOK UP" };
        MapLatin = new[] { "CRUX", "CIRCULUS", "QUADRATUM", "TRIANGULUM", "LAEVA_I", "DEXTRA_I", "LAEVA_II", "DEXTRA_II", "DELIGE", "INCIPE", "LAEVA_III", "DEXTRA_III", "SURSUM", "DEORSUM", "SINISTRORSUM", "DEXTRORSUM",
            "PROGREDERE", "REGREDERE", "AD_LAEVAM", "AD_DEXTRAM", "AMBULA", "SPECTA_LAEVAM", "SPECTA_DEXTRAM", "SPECTA_SURSUM" };
        KeyDefaults = new[] { "SPACE", "C", "J", "K", "Q", "E", "R", "F", "TAB", "ENTER", "X", "V", "UP", "DOWN", "LEFT", "RIGHT",
            "W", "S", "A", "D", "LEFT_SHIFT", "KP_4", "KP_6", "KP_8" };
        ToggleNames = new[] { "OFF", "CROSS", "CIRCLE", "SQUARE", "TRIANGLE", "L1", "R1", "L2", "R2" };
        PadNames = new[] { "A", "B", "X", "Y", "LB", "RB", "LT", "RT", "BACK", "START", "LS", "RS", "DPAD_UP", "DPAD_DOWN", "DPAD_LEFT", "DPAD_RIGHT" };
        PadLabels = new[] { "A", "B", "X", "Y", "LB", "RB", "LT", "RT", "BACK", "START", "LS", "RS", "D-PAD UP", "D-PAD DOWN", "D-PAD LEFT", "D-PAD RIGHT" };
        PadPlaces = new[] { "BOTTOM FACE BUTTON", "RIGHT FACE BUTTON", "LEFT FACE BUTTON", "TOP FACE BUTTON", "LEFT BUMPER", "RIGHT BUMPER", "LEFT TRIGGER", "RIGHT TRIGGER",
            "LEFT OF THE MIDDLE", "RIGHT OF THE MIDDLE", "PRESS THE LEFT STICK", "PRESS THE RIGHT STICK", "D-PAD", "D-PAD", "D-PAD", "D-PAD" };
        // XInput button bits in PadNames order; the two triggers have no bit in XInput's 16-bit
        // button field, so LT and RT take bits 16 and 17.
        PadXInput = new[] { 0x1000, 0x2000, 0x4000, 0x8000, 0x0100, 0x0200, 1 << 16, 1 << 17, 0x0020, 0x0010, 0x0040, 0x0080, 0x0001, 0x0002, 0x0004, 0x0008 };
        // Ten rows on the remap page: rows 0 to 6 show actions (see MapAction), and rows 7 to 9
        // are RESET, APPLY and BACK.
        MapRowSlots = new[] { "", "", "", "", "", "", "", "RESET", "APPLY", "BACK" };

        // Set-1 scancodes from 0x01 on, then the rest with the extended ones as 0x100 + code.
        ScanNames = new Dictionary<int, string>();
        // Names for scancodes 0x01 to 0x53 in order, so plain[i] lands at code 1 + i: ESCAPE is
        // 0x01, PAUSE is 0x45 and KP_DECIMAL is 0x53.
        string[] plain = ("ESCAPE 1 2 3 4 5 6 7 8 9 0 MINUS EQUAL BACKSPACE TAB Q W E R T Y U I O P LEFT_BRACKET RIGHT_BRACKET ENTER LEFT_CONTROL"
            + " A S D F G H J K L SEMICOLON APOSTROPHE GRAVE_ACCENT LEFT_SHIFT BACKSLASH Z X C V B N M COMMA PERIOD SLASH RIGHT_SHIFT KP_MULTIPLY LEFT_ALT SPACE CAPS_LOCK"
            + " F1 F2 F3 F4 F5 F6 F7 F8 F9 F10 PAUSE SCROLL_LOCK KP_7 KP_8 KP_9 KP_SUBTRACT KP_4 KP_5 KP_6 KP_ADD KP_1 KP_2 KP_3 KP_0 KP_DECIMAL").Split(' ');
        for (int i = 0; i < plain.Length; i++) ScanNames[1 + i] = plain[i];
        // Codes outside that run, paired by position with names; 0x56 to 0x58 are plain codes, and
        // the rest carry 0x100 for the extended prefix, so 0x14B is LEFT.
        int[] codes = { 0x56, 0x57, 0x58, 0x11C, 0x11D, 0x135, 0x137, 0x138, 0x145, 0x147, 0x148, 0x149, 0x14B, 0x14D, 0x14F, 0x150, 0x151, 0x152, 0x153, 0x15B, 0x15C, 0x15D };
        string[] names = "WORLD_2 F11 F12 KP_ENTER RIGHT_CONTROL KP_DIVIDE PRINT_SCREEN RIGHT_ALT NUM_LOCK HOME UP PAGE_UP LEFT RIGHT END DOWN PAGE_DOWN INSERT DELETE LEFT_SUPER RIGHT_SUPER MENU".Split(' ');
        for (int i = 0; i < codes.Length; i++) ScanNames[codes[i]] = names[i];
        // Display wording for names that KeyLabel would otherwise show in their raw form.
        KeyWords = new Dictionary<string, string> {
            { "MOUSE_LEFT", "LEFT CLICK" }, { "MOUSE_RIGHT", "RIGHT CLICK" }, { "MOUSE_MIDDLE", "MIDDLE CLICK" }, { "MOUSE_X1", "MOUSE BACK" }, { "MOUSE_X2", "MOUSE FORWARD" },
            { "WHEEL_UP", "SCROLL UP" }, { "WHEEL_DOWN", "SCROLL DOWN" }, { "ESCAPE", "ESC" }, { "LEFT_CONTROL", "LEFT CTRL" }, { "RIGHT_CONTROL", "RIGHT CTRL" },
            { "KP_MULTIPLY", "NUM *" }, { "KP_SUBTRACT", "NUM -" }, { "KP_ADD", "NUM +" }, { "KP_DECIMAL", "NUM ." }, { "KP_DIVIDE", "NUM /" }, { "WORLD_2", "< >" } };
    }

    /// <summary>
    /// Built once and cached in keyStart as a copy of KeyDefaults, with every key_NAME=value line
    /// of FirstStartIni applied through CleanKeys. For key_WALK=C, Substring(4, eq - 4) yields WALK
    /// at index 20, and that slot becomes C; an unknown action name is skipped. CountChanged and
    /// MapStandard use this array, not KeyDefaults, as the keyboard baseline.
    /// </summary>
    static string[] KeyStart {
        get {
            if (keyStart != null) return keyStart;
            string[] s = (string[])KeyDefaults.Clone();
            foreach (string line in FirstStartIni) {
                if (!line.StartsWith("key_")) continue;
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                int a = Array.IndexOf(MapNames, line.Substring(4, eq - 4));
                if (a >= 0) s[a] = CleanKeys(line.Substring(eq + 1), KeyDefaults[a]);
            }
            return keyStart = s;
        }
    }

    /// <summary>
    /// 24 keyboard rows or 16 controller rows, depending on which map is open.
    /// </summary>
    int MapCount {
        get { return mapPad ? PadActions : MapNames.Length; }
    }
    /// <summary>
    /// With mapScroll 5, row 3 is action 8; rows 7 and beyond are the fixed slots and give -1.
    /// </summary>
    int MapAction(int row) {
        return row < MapVisible ? mapScroll + row : -1;
    }

    /// <summary>
    /// The working arrays (mapKeys, mapPads) and the as-loaded arrays (savedKeys, savedPads);
    /// OpenMap fills both, edits touch only the working arrays, and MapChanged compares the two.
    /// </summary>
    readonly string[] mapKeys, savedKeys, mapPads, savedPads;
    static readonly Dictionary<int, string> ScanNames;
    static readonly Dictionary<string, string> KeyWords;
    static readonly string[] MouseKeys = { "MOUSE_LEFT", "MOUSE_RIGHT", "MOUSE_MIDDLE", "MOUSE_X1", "MOUSE_X2", "WHEEL_UP", "WHEEL_DOWN" };
    Keys swallow = Keys.None; // Windows auto-repeats keyboard messages; only the first is ours
    bool eatClick = false, wheelUsed = false;
    int wheelLast = 0;
    int capture = -1; // map action being waited for
    string dupName = null; int dupAction = -1;
    int xinput = -1, padPrev = 0;
    /// <summary>
    /// SDL gamepad button numbers in PadNames order; LT and RT get -1 because SDL reports the
    /// triggers as axes, not buttons.
    /// </summary>
    static readonly int[] PadSdl = { 0, 1, 2, 3, 9, 10, -1, -1, 4, 6, 7, 8, 11, 12, 13, 14 };
    int sdl = 0; // 0 untried, 1 live, 2 not available
    /// <summary>
    /// Open SDL gamepads keyed by joystick id; SdlStop closes all of them.
    /// </summary>
    readonly Dictionary<uint, IntPtr> sdlPads = new Dictionary<uint, IntPtr>();
    string padName = null;
    int padIdle = 0;

    [DllImport(SdlDll, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern bool SDL_SetHint(string name, string value);
    [DllImport(SdlDll, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern bool SDL_Init(uint flags);
    [DllImport(SdlDll, CallingConvention = CallingConvention.Cdecl)]
    static extern void SDL_Quit();
    [DllImport(SdlDll, CallingConvention = CallingConvention.Cdecl)]
    static extern void SDL_SetJoystickEventsEnabled([MarshalAs(UnmanagedType.I1)] bool on);
    [DllImport(SdlDll, CallingConvention = CallingConvention.Cdecl)]
    static extern void SDL_SetGamepadEventsEnabled([MarshalAs(UnmanagedType.I1)] bool on);
    [DllImport(SdlDll, CallingConvention = CallingConvention.Cdecl)]
    static extern void SDL_UpdateGamepads();
    [DllImport(SdlDll, CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr SDL_GetGamepads(out int count);
    [DllImport(SdlDll, CallingConvention = CallingConvention.Cdecl)]
    static extern void SDL_free(IntPtr mem);
    [DllImport(SdlDll, CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr SDL_OpenGamepad(uint id);
    [DllImport(SdlDll, CallingConvention = CallingConvention.Cdecl)]
    static extern void SDL_CloseGamepad(IntPtr pad);
    [DllImport(SdlDll, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern bool SDL_GamepadConnected(IntPtr pad);
    [DllImport(SdlDll, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern bool SDL_GetGamepadButton(IntPtr pad, int button);
    [DllImport(SdlDll, CallingConvention = CallingConvention.Cdecl)]
    static extern short SDL_GetGamepadAxis(IntPtr pad, int axis);
    [DllImport(SdlDll, CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr SDL_GetGamepadName(IntPtr pad);

    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    static extern int XInputGetState14(int user, out XInputState s);   // Win 8 and up
    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")]
    static extern int XInputGetState910(int user, out XInputState s);  // anything older

    [DllImport("user32.dll")]
    static extern uint MapVirtualKey(uint code, uint mapType);

    [DllImport("winmm.dll")]
    static extern bool PlaySound(IntPtr data, IntPtr mod, uint flags);
    const uint SND_ASYNC = 0x0001, SND_NODEFAULT = 0x0002, SND_MEMORY = 0x0004;
    [DllImport("winmm.dll")]
    static extern int waveOutOpen(out IntPtr h, int dev, ref WaveFormat f, IntPtr cb, IntPtr inst, int flags);
    [DllImport("winmm.dll")]
    static extern int waveOutPrepareHeader(IntPtr h, IntPtr hdr, int size);
    [DllImport("winmm.dll")]
    static extern int waveOutWrite(IntPtr h, IntPtr hdr, int size);
    [DllImport("winmm.dll")]
    static extern int waveOutPause(IntPtr h);
    [DllImport("winmm.dll")]
    static extern int waveOutRestart(IntPtr h);
    [DllImport("user32.dll")]
    static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

    bool mapPad = false;
    int mapScroll = 0;
    int keysChanged = 0, padChanged = 0;

    /// <summary>
    /// Builds NAME=value pairs joined by semicolons from the saved bindings, listing only actions
    /// that differ from the factory default, so an all-default map gives an empty string. A
    /// keyboard binding of CROSS to Z yields CROSS=Z. The default compared against is PadNames[i]
    /// for the controller and KeyDefaults[i] for keys, not KeyStart.
    /// </summary>
    string MapEnv(bool pad) {
        var p = new List<string>();
        int n = pad ? PadActions : MapNames.Length;
        for (int i = 0; i < n; i++) {
            string v = pad ? SavedPadButton(i) : SavedKey(i);
            if (v != (pad ? PadNames[i] : KeyDefaults[i])) p.Add(MapNames[i] + "=" + v);
        }
        return String.Join(";", p.ToArray());
    }
    /// <summary>
    /// Turns an engine key name into on-screen text. NONE stays as it is, KeyWords supplies fixed
    /// words, KP_x becomes NUM x and function keys stay unchanged. For a non-extended scancode it
    /// shows the character the current layout prints, found by mapping scancode to virtual key
    /// (type 1) and that key to a character (type 2), with the dead-key top bit masked off. A code
    /// of 32 or below, such as the 0 returned for shift, falls through to the name with underscores
    /// turned into spaces, so LEFT_SHIFT becomes LEFT SHIFT.
    /// </summary>
    static string KeyLabel(string n) {
        string w;
        if (n == "NONE") return "NONE";
        if (KeyWords.TryGetValue(n, out w)) return w;
        if (n.StartsWith("KP_")) return "NUM " + n.Substring(3);
        if (n.Length >= 2 && n.Length <= 3 && n[0] == 'F' && Char.IsDigit(n[1])) return n;
        foreach (var kv in ScanNames) {
            if (kv.Value == n && kv.Key < 256) {
                try {
                    uint c = (MapVirtualKey(MapVirtualKey((uint)kv.Key, 1), 2) & 0x7FFFFFFF);
                    if (c > 32 && c < 65535) return ((char)c).ToString().ToUpperInvariant();
                } catch { }
                // Only the first scancode carrying this name is tried.
                break;
            }
        }
        return n.Replace('_', ' ');
    }
    /// <summary>
    /// A comma list such as W,UP is shown as W / UP.
    /// </summary>
    static string KeysLabel(string list) {
        var parts = new List<string>();
        string[] keys = list.Split(',');
        for (int i = 0; i < keys.Length; i++) {
            parts.Add(KeyLabel(keys[i]));
        }
        return String.Join(" / ", parts.ToArray());
    }
    static string PadLabel(string p) {
        int i = Array.IndexOf(PadNames, p);
        return i >= 0 ? PadLabels[i] : p;
    }

    /// <summary>
    /// Returns the reason a key may not be bound, or an empty string when it may; each message
    /// names the function the reserved key keeps.
    /// </summary>
    static string Refused(string n) {
        if (n == "F1" || n == "F2") return n + " IS FOR RESHADE  ·  PRESS ANOTHER KEY";
        if (n == "F3" || n == "F6") return n + " IS A TEST TOOL  ·  PRESS ANOTHER KEY";
        if (n == "F4" || n == "F5") return n + " IS THE QUICK SAVE  ·  PRESS ANOTHER KEY";
        if (n == "F10") return "F10 IS THE ACTOR LIST  ·  PRESS ANOTHER KEY";
        if (n == "F7") return "F7 IS THE WIREFRAME VIEW  ·  PRESS ANOTHER KEY";
        if (n == "F8") return "F8 IS THE FREE CAMERA  ·  PRESS ANOTHER KEY";
        if (n == "F9") return "F9 IS THE BLACK BOX  ·  PRESS ANOTHER KEY";
        if (n == "F11") return "F11 IS FULL SCREEN  ·  PRESS ANOTHER KEY";
        if (n == "F12") return "F12 IS THE ENGINE PANEL  ·  PRESS ANOTHER KEY";
        if (n == "LEFT_ALT" || n == "RIGHT_ALT") return "ALT STAYS FREE FOR ALT+ENTER (FULL SCREEN)  ·  PRESS ANOTHER KEY";
        if (n == "LEFT_SUPER" || n == "RIGHT_SUPER") return "THE WINDOWS KEY OPENS THE START MENU  ·  PRESS ANOTHER KEY";
        if (n == "CAPS_LOCK" || n == "NUM_LOCK" || n == "PAUSE" || n == "PRINT_SCREEN") return "THE GAME CANNOT HOLD THIS KEY DOWN  ·  PRESS ANOTHER KEY";
        return "";
    }
    // A config can only hold keys the engine knows; anything else becomes the default.
    static bool ValidKey(string n) {
        // Mouse names count as valid even though ScanNames lacks them, and a known but reserved
        // name such as F1 still fails.
        return (ScanNames.ContainsValue(n) || Array.IndexOf(MouseKeys, n) >= 0) && Refused(n) == "";
    }
    /// <summary>
    /// Keeps only the first non-empty entry of a comma list, trimmed and uppercased, and later
    /// entries are never looked at. For example, " c , v" gives C and NONE is kept. An unknown or
    /// refused first entry such as F1 gives standard, and so does a blank string.
    /// </summary>
    static string CleanKeys(string s, string standard) {
        foreach (string k in s.Split(',')) {
            string key = k.Trim().ToUpperInvariant();
            if (key == "") continue;
            if (key == "NONE") return key;
            return ValidKey(key) ? key : standard;
        }
        return standard;
    }
    string SavedKey(int i) {
        return CleanKeys(ReadIni("key_" + MapNames[i]), KeyDefaults[i]);
    }
    /// <summary>
    /// The value is uppercased and NONE is kept; any name outside PadNames, a blank one included,
    /// falls back to the default PadNames[i].
    /// </summary>
    string SavedPadButton(int i) {
        string p = ReadIni("pad_" + MapNames[i]).ToUpperInvariant();
        return p != "NONE" && Array.IndexOf(PadNames, p) < 0 ? PadNames[i] : p;
    }

    /// <summary>
    /// Counts the saved bindings that differ from the baseline, KeyStart for keys and PadNames for
    /// the controller. CloseMap calls it, so the counts follow the saved settings rather than the
    /// working arrays.
    /// </summary>
    void CountChanged() {
        keysChanged = padChanged = 0;
        for (int i = 0; i < MapNames.Length; i++) if (SavedKey(i) != KeyStart[i]) keysChanged++;
        for (int i = 0; i < PadActions; i++) if (SavedPadButton(i) != PadNames[i]) padChanged++;
    }

    /// <summary>
    /// True when the open map's working bindings differ from what OpenMap loaded; only the map
    /// being shown is checked.
    /// </summary>
    bool MapChanged {
        get {
            if (mapPad) {
                for (int i = 0; i < PadActions; i++) if (mapPads[i] != savedPads[i]) return true;
            } else {
                for (int i = 0; i < MapNames.Length; i++) if (mapKeys[i] != savedKeys[i]) return true;
            }
            return false;
        }
    }
    /// <summary>
    /// True when the open map equals the baseline: KeyStart for keys and PadNames for the
    /// controller.
    /// </summary>
    bool MapStandard {
        get {
            if (mapPad) {
                for (int i = 0; i < PadActions; i++) if (mapPads[i] != PadNames[i]) return false;
            } else {
                for (int i = 0; i < MapNames.Length; i++) if (mapKeys[i] != KeyStart[i]) return false;
            }
            return true;
        }
    }

    string MapValueLabel(int a) {
        return mapPad ? PadLabel(mapPads[a]) : KeysLabel(mapKeys[a]);
    }
    /// <summary>
    /// Gives the keyboard hint, or for the controller a hint that depends on whether padName has
    /// been set.
    /// </summary>
    string MapHint {
        get { return !mapPad ? "CHOOSE A ROW, THEN PRESS THE NEW KEY OR MOUSE BUTTON"
            : padName == null ? "NO CONTROLLER FOUND  ·  CONNECT IT, OR CHANGE THE BUTTONS WITH ‹ ›"
            : PadShown(padName) + " FOUND  ·  CHOOSE A ROW, THEN PRESS THE NEW BUTTON"; }
    }
    /// <summary>
    /// Opens the remap page (page 6) for keys or controller and resets the scroll, the cursor and
    /// any pending capture or swap. It reloads both the working and the as-loaded arrays from the
    /// saved settings, so unsaved edits from an earlier visit are dropped. For the controller it
    /// resets padIdle and calls PadMask before MapHint reads padName.
    /// </summary>
    void OpenMap(bool pad) {
        PlayClick();
        page = 6; mapPad = pad; mapScroll = 0; sel = 0; hover = -1; capture = -1; dupAction = -1; dupName = null;
        for (int i = 0; i < MapNames.Length; i++) savedKeys[i] = mapKeys[i] = SavedKey(i);
        for (int i = 0; i < PadActions; i++) savedPads[i] = mapPads[i] = SavedPadButton(i);
        if (pad) { padIdle = 0; PadMask(); }
        message = MapHint;
        Invalidate();
    }
    /// <summary>
    /// Leaves the remap page without writing anything itself; the cursor goes to row 1 after the
    /// controller map and row 0 after the keyboard map, and the change counts are refreshed from
    /// the saved settings.
    /// </summary>
    void CloseMap(string why) {
        capture = -1; dupAction = -1;
        page = 4; sel = mapPad ? 1 : 0; hover = -1; CountChanged();
        message = why; Invalidate();
    }
    /// <summary>
    /// Arms action a for the next input. On the controller map, PadMask's current value becomes
    /// padPrev; a negative value means no controller, which shows NoPadMessage and sets padPrev to
    /// 0.
    /// </summary>
    void StartCapture(int a) {
        PlayClick();
        capture = a; dupAction = -1; dupName = null;
        if (mapPad) {
            int m = PadMask();
            padPrev = m < 0 ? 0 : m; // a button already held is not turned into the new one
            message = m < 0 ? NoPadMessage : PadAsk(a);
        } else message = KeyAsk(a);
        Invalidate();
    }
    static string KeyAsk(int a) {
        return "PRESS A KEY OR MOUSE BUTTON FOR " + MapItems[a] + "  ·  DELETE CLEARS IT  ·  BACKSPACE CANCELS";
    }
    string PadAsk(int a) {
        return "PRESS THE NEW BUTTON FOR " + MapItems[a] + "  ·  DELETE CLEARS IT  ·  ESC CANCELS";
    }
    /// <summary>
    /// Delete during a capture gives the action NONE in the working array, a value that CleanKeys
    /// and SavedPadButton both keep instead of replacing it with a default.
    /// </summary>
    void ClearAction() {
        int a = capture;
        capture = -1; dupAction = -1; dupName = null;
        if (mapPad) mapPads[a] = "NONE";
        else mapKeys[a] = "NONE";
        message = MapItems[a] + (mapPad ? " HAS NO BUTTON NOW" : " HAS NO KEY NOW") + "  ·  APPLY TO SAVE";
        Invalidate();
    }
    /// <summary>
    /// Leaves the binding as it was and reports its current label.
    /// </summary>
    void CancelCapture() {
        int a = capture;
        capture = -1; dupAction = -1; dupName = null;
        message = "NOT CHANGED  ·  " + MapItems[a] + " STAYS " + MapValueLabel(a);
        Invalidate();
    }

    /// <summary>
    /// 0x100 and 0x104 are WM_KEYDOWN and WM_SYSKEYDOWN, and bit 30 of lParam marks auto-repeat.
    /// While swallow holds the key just bound, or the Backspace used to cancel, repeats of it are
    /// eaten so holding it does not move the menu; any fresh or different key-down clears swallow.
    /// During a capture on page 6 every key-down goes to CaptureKey and is reported handled, so
    /// arrows, Enter and Esc never reach the menu.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
        if (swallow != Keys.None && (msg.Msg == 0x100 || msg.Msg == 0x104)) {
            if ((keyData & Keys.KeyCode) == swallow && ((long)msg.LParam >> 30 & 1) != 0) return true;
            swallow = Keys.None;
        }
        if (page == 6 && capture >= 0 && (msg.Msg == 0x100 || msg.Msg == 0x104)) { CaptureKey(keyData, (long)msg.LParam); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
    protected override void WndProc(ref Message m) {
        if (capture >= 0 && m.Msg == 0x105) return; // WM_SYSKEYUP: keep ALT from opening the menu
        base.WndProc(ref m);
    }
    /// <summary>
    /// Decides what a key-down does during a capture. Delete clears the action, Backspace cancels
    /// on the keyboard map, and Esc, Up or Down cancel on the controller map, where any other key
    /// only repeats the hint. Alt combinations are refused so Alt+Enter stays free; Alt pressed
    /// alone passes this check and is then refused by name.
    /// </summary>
    void CaptureKey(Keys keyData, long lParam) {
        Keys k = keyData & Keys.KeyCode;
        if ((lParam >> 30 & 1) != 0) return; // auto-repeat doesn't get a say
        if (k == Keys.Delete) { ClearAction(); return; }
        if (!mapPad && k == Keys.Back) { swallow = k; CancelCapture(); return; }
        if (mapPad && (k == Keys.Escape || k == Keys.Up || k == Keys.Down)) { CancelCapture(); return; }
        if (mapPad) { message = "PRESS A BUTTON ON THE CONTROLLER  ·  ESC CANCELS"; Invalidate(); return; }
        if ((keyData & Keys.Alt) != 0 && k != Keys.Menu) {
            message = k == Keys.Return ? "ALT+ENTER IS FULL SCREEN  ·  PRESS ANOTHER KEY" : "ALT STAYS FREE FOR ALT+ENTER (FULL SCREEN)  ·  PRESS THE KEY ALONE";
            Invalidate();
            return;
        }
        // Bits 16 to 23 of lParam hold the scancode and bit 24 the extended flag, so masking with
        // 0x1FF gives the 0x100 + code form that ScanNames uses; the right arrow, code 0x4D with
        // the flag set, becomes 0x14D, RIGHT.
        int sc = (int)(lParam >> 16 & 0x1FF);
        if (sc == 0) { // no scancode in the message: ask Windows for it
            // MapVirtualKey type 4 returns the scancode with 0xE0 in the high byte for extended
            // keys, which is turned here into the same 0x100 form.
            uint v = MapVirtualKey((uint)k, 4);
            sc = (int)(v & 0xFF) | ((v & 0xFF00) == 0xE000 ? 0x100 : 0);
        }
        if (sc == 0x54) sc = 0x137; // SYSRQ: the engine knows this as the print key
        if (sc == 0x146) sc = 0x45; // BREAK: the same physical key as PAUSE
        if (sc == 0x136) sc = 0x36; // extended RIGHT SHIFT is plain RIGHT SHIFT
        string name;
        if (!ScanNames.TryGetValue(sc, out name)) {
            message = "THE GAME CANNOT READ THIS KEY  ·  PRESS ANOTHER KEY";
            Invalidate();
            return;
        }
        string refusal = Refused(name);
        if (refusal != "") { message = refusal; Invalidate(); return; }
        // Set before SetKey, so that once the capture ends the held key's repeats are eaten by
        // ProcessCmdKey instead of moving the menu.
        swallow = k;
        SetKey(name);
    }
    /// <summary>
    /// Binds a mouse button during a keyboard capture when the click lands below the TitleH strip,
    /// and returns true to mark the click as consumed. eatClick is set even for a button with no
    /// name; that button binds nothing and leaves the capture armed.
    /// </summary>
    bool MouseAssigns(MouseEventArgs e) {
        if (page != 6 || mapPad || capture < 0 || e.Y < TitleH) return false;
        string name = e.Button == MouseButtons.Left ? "MOUSE_LEFT" : e.Button == MouseButtons.Right ? "MOUSE_RIGHT"
            : e.Button == MouseButtons.Middle ? "MOUSE_MIDDLE" : e.Button == MouseButtons.XButton1 ? "MOUSE_X1"
            : e.Button == MouseButtons.XButton2 ? "MOUSE_X2" : null;
        eatClick = true;
        if (name != null) SetKey(name);
        return true;
    }
    /// <summary>
    /// After a wheel binding, any report within 350 ms of the previous one is consumed, even once
    /// no capture is armed, and every report restarts that window, so a continuous spin binds only
    /// once. For example, after a binding at 1000 ms, reports at 1200 and 1500 are eaten, but one
    /// at 1900 is not. Only the sign of Delta chooses between WHEEL_UP and WHEEL_DOWN.
    /// </summary>
    bool WheelAssigns(MouseEventArgs e) {
        int now = Environment.TickCount;
        bool again = wheelUsed && now - wheelLast < 350;
        wheelLast = now;
        if (again) return true; // the same notch, another report
        wheelUsed = false;
        if (page != 6 || mapPad || capture < 0 || e.Delta == 0) return false;
        wheelUsed = true;
        SetKey(e.Delta > 0 ? "WHEEL_UP" : "WHEEL_DOWN");
        return true;
    }
    /// <summary>
    /// Exact match against the comma-separated entries, with no trimming.
    /// </summary>
    static bool InList(string list, string key) {
        return Array.IndexOf(list.Split(','), key) >= 0;
    }
    /// <summary>
    /// Applies a captured key to the armed action a. A key the action already holds ends the
    /// capture and collapses a list like W,UP to that single key. A key held by another action only
    /// warns at first and records dupAction and dupName; pressing the same key again swaps the two
    /// whole bindings. For example, while capturing CROSS (SPACE), a W held by MOVE FORWARD warns,
    /// and a second W leaves CROSS on W and MOVE FORWARD on SPACE. A different key between the two
    /// presses replaces the pending warning.
    /// </summary>
    void SetKey(string name) {
        int a = capture;
        if (InList(mapKeys[a], name)) { // this action already has it
            capture = -1; dupAction = -1; dupName = null;
            if (mapKeys[a] != name) {
                mapKeys[a] = name;
                message = MapItems[a] + " IS NOW ONLY " + KeyLabel(name) + "  ·  APPLY TO SAVE";
            } else message = MapItems[a] + " IS ALREADY " + KeyLabel(name);
            Invalidate();
            return;
        }
        int other = -1;
        for (int i = 0; i < MapNames.Length; i++) if (i != a && InList(mapKeys[i], name)) { other = i; break; }
        if (other >= 0 && !(dupAction == other && dupName == name)) {
            dupAction = other; dupName = name;
            message = KeyLabel(name) + " IS ALREADY USED BY " + MapItems[other] + "  ·  PRESS ANOTHER KEY, OR " + KeyLabel(name) + " AGAIN TO SWAP";
            Invalidate();
            return; // the second press takes it
        }
        capture = -1; dupAction = -1; dupName = null;
        if (other >= 0) {
            string tmp = mapKeys[other]; mapKeys[other] = mapKeys[a]; mapKeys[a] = tmp;
            message = "SWAPPED  ·  " + MapItems[a] + " IS NOW " + KeysLabel(mapKeys[a]) + ", "
                + MapItems[other] + " IS " + KeysLabel(mapKeys[other]);
        } else {
            mapKeys[a] = name;
            message = MapItems[a] + " IS NOW " + KeyLabel(name) + "  ·  APPLY TO SAVE";
        }
        Invalidate();
    }
    /// <summary>
    /// Follows SetKey's warn-then-swap rule for single controller buttons; on a swap the other
    /// action receives a's previous button, which may be NONE.
    /// </summary>
    void SetPad(string p) {
        int a = capture;
        if (mapPads[a] == p) { // already this button
            capture = -1; dupAction = -1; dupName = null;
            message = MapItems[a] + " IS ALREADY " + PadLabel(p);
            Invalidate();
            return;
        }
        int other = Array.IndexOf(mapPads, p);
        if (other >= 0 && !(dupAction == other && dupName == p)) {
            dupAction = other; dupName = p;
            message = PadLabel(p) + " IS ALREADY USED BY " + MapItems[other] + "  ·  PRESS ANOTHER BUTTON, OR " + PadLabel(p) + " AGAIN TO SWAP";
            Invalidate();
            return; // the second press takes it
        }
        capture = -1; dupAction = -1; dupName = null;
        if (other >= 0) {
            mapPads[other] = mapPads[a]; mapPads[a] = p;
            message = "SWAPPED  ·  " + MapItems[a] + " IS NOW " + PadLabel(p) + ", "
                + MapItems[other] + " IS " + PadLabel(mapPads[other]);
        } else {
            mapPads[a] = p;
            message = MapItems[a] + " IS NOW " + PadLabel(p) + "  ·  APPLY TO SAVE";
        }
        Invalidate();
    }
    /// <summary>
    /// Moves action a's button d places through PadNames, wrapping around, and swaps at once with
    /// no warning. From NONE, index -1 gives A for d = 1 and DPAD_LEFT for d = -1, since (-1 - 1 +
    /// 16) % 16 = 14. Any pending duplicate prompt is dropped.
    /// </summary>
    void CyclePad(int a, int d) {
        PlayClick();
        string p = PadNames[(Array.IndexOf(PadNames, mapPads[a]) + d + PadNames.Length) % PadNames.Length];
        int other = Array.IndexOf(mapPads, p);
        if (other >= 0 && other != a) { // the other action takes the old button
            mapPads[other] = mapPads[a];
            message = MapItems[a] + " IS NOW " + PadLabel(p) + "  ·  " + MapItems[other] + " TOOK " + PadLabel(mapPads[other]);
        } else message = MapItems[a] + " IS NOW " + PadLabel(p);
        mapPads[a] = p; dupAction = -1; dupName = null;
        Invalidate();
    }

    /// <summary>
    /// Starts SDL once and caches the outcome in sdl, 1 for live and 2 for failed. A missing
    /// SDL3.dll or entry point throws and is caught as a failure, and the failure stays cached
    /// because SdlStop resets sdl only when it was live.
    /// </summary>
    bool SdlStart() {
        if (sdl != 0) return sdl == 1;
        try {
            // HIDAPI drivers are turned off and background events allowed, so controllers can
            // still be read while the launcher window lacks focus.
            SDL_SetHint("SDL_JOYSTICK_HIDAPI", "0");
            SDL_SetHint("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS", "1");
            if (!SDL_Init(0x2000u)) { sdl = 2; return false; } // SDL_INIT_GAMEPAD
            // Event delivery is switched off; pad state is read by polling, which
            // SDL_UpdateGamepads refreshes.
            SDL_SetJoystickEventsEnabled(false);
            SDL_SetGamepadEventsEnabled(false);
            sdl = 1;
        } catch (Exception) { sdl = 2; }
        return sdl == 1;
    }
    /// <summary>
    /// Closes every opened gamepad and shuts SDL down; the dictionary is cleared and sdl set back
    /// to 0 even if a call throws, so the next SdlStart begins again.
    /// </summary>
    void SdlStop() {
        if (sdl != 1) return;
        try {
            foreach (IntPtr p in sdlPads.Values) SDL_CloseGamepad(p);
            SDL_Quit();
        } catch (Exception) { }
        sdlPads.Clear(); sdl = 0;
    }
}
