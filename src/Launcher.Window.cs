/*
 * Draws the launcher's borderless window, reacts to mouse and timer events, and holds the program
 * entry point. OnPaint paints the title strip, frame, background, the two switches and the logo,
 * then the current page, where the page number picks which painter runs. Main either reads a disc
 * without a window, sorts dumps, paints a chosen page into a PNG, or runs the form. The event
 * handlers change hover, selection or switch state and call Invalidate so that the next OnPaint
 * shows the change. ClickUp tests a release against the title buttons first, then the switches,
 * then the page items.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing.Text;

partial class Launcher : Form {

  void PaintSwitches(Graphics g) {   // the two switches: menu sounds and ash
    for (int i = 0; i < 2; i++) {
      Rectangle r = SwitchRect(i);
      bool on = i == 0 ? liveSnd : liveAsh;
      // An off switch is drawn in Ash whatever the hover; an on switch is Bone while hovered and
      // Gold otherwise.
      Color c = !on ? Ash : switchHover == i ? Bone : Gold;
      // The smoothing mode is saved and put back after each switch, so the caller's Graphics
      // settings are unchanged afterwards.
      SmoothingMode sm = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
      using (Pen p = new Pen(c, 1.6f)) using (SolidBrush b = new SolidBrush(c)) {
        int x = r.X, y = r.Y;
        if (i == 0) {
          // Speaker body, with points offset from the rectangle's top-left corner inside roughly
          // 14 by 22 pixels.
          g.FillPolygon(b, new Point[] { new Point(x + 3, y + 10), new Point(x + 8, y + 10), new Point(x + 14, y + 4), new Point(x + 14, y + 22), new Point(x + 8, y + 16), new Point(x + 3, y + 16) });
          // Two arcs from -50 to +50 degrees act as sound waves and appear only while sounds are
          // on.
          if (on) { g.DrawArc(p, x + 12, y + 8, 6, 10, -50, 100); g.DrawArc(p, x + 12, y + 4, 11, 18, -50, 100); }
        } else {
          // an ash flake
          using (GraphicsPath f = new GraphicsPath()) {
            f.AddBezier(x + 13, y + 2, x + 22, y + 10, x + 21, y + 19, x + 13, y + 24);
            f.AddBezier(x + 13, y + 24, x + 5, y + 19, x + 5, y + 12, x + 10, y + 7);
            // This last curve ends at the first curve's start point, so the three curves make one
            // closed outline.
            f.AddBezier(x + 10, y + 7, x + 10, y + 12, x + 13, y + 13, x + 13, y + 2);
            // The flake is filled when on and only outlined when off.
            if (on) g.FillPath(b, f); else g.DrawPath(p, f);
          }
        }
        // Any off switch also gets a red diagonal from bottom-left to top-right, inset 3 pixels.
        if (!on) using (Pen strike = new Pen(Color.FromArgb(170, 70, 50), 2f)) g.DrawLine(strike, r.X + 3, r.Bottom - 3, r.Right - 3, r.Y + 3);
      }
      g.SmoothingMode = sm;
    }
  }
  void PaintTitle(Graphics g) { // title strip: name and window buttons
    Rectangle strip = new Rectangle(0, 0, ClientSize.Width, TitleH);
    // A gradient angle of 0 runs the colours from left to right across the strip.
    using (LinearGradientBrush b = new LinearGradientBrush(strip, Color.FromArgb(30, 16, 11), Color.FromArgb(14, 9, 7), 0f)) g.FillRectangle(b, strip);
    using (Pen edge = new Pen(AshText)) g.DrawLine(edge, 0, TitleH - 1, ClientSize.Width, TitleH - 1);
    // The form icon is scaled to 20 by 20 before drawing.
    if (Icon != null) using (Icon small = new Icon(Icon, 20, 20)) g.DrawIcon(small, new Rectangle(10, 7, 20, 20));
    using (SolidBrush name = new SolidBrush(Gold)) Spaced(g, "SHADOW OF ROME RECOMPILED", latinFont, name, 40, 11, 3f);
    for (int i = 0; i < 2; i++) {
      Rectangle r = TitleButtonRect(i);
      // Button 1 (the cross, which closes) gets a red hover fill; button 0 (the bar, which
      // minimizes) gets a brown one.
      if (titleHover == i) using (SolidBrush hot = new SolidBrush(i == 1 ? Color.FromArgb(140, 40, 25) : Color.FromArgb(60, 42, 26))) g.FillRectangle(hot, r);
      using (Pen line = new Pen(titleHover == i ? Bone : Gold, 1.4f)) {
        int cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
        if (i == 0) g.DrawLine(line, cx - 6, cy + 1, cx + 6, cy + 1);
        else { g.DrawLine(line, cx - 5, cy - 5, cx + 5, cy + 5); g.DrawLine(line, cx - 5, cy + 5, cx + 5, cy - 5); }
      }
    }
  }

  /// <summary>
  /// Steps run in a fixed order: chrome in window coordinates, then a clipped and shifted body,
  /// with a brief return to window coordinates for the switches.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
    CheckTick();
    PaintTitle(g);
    // The border is drawn before the clip is set, so the clip cannot cut it off.
    using (Pen edge = new Pen(AshText)) g.DrawRectangle(edge, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    // The clip keeps body drawing below the title strip and inside the 1-pixel border.
    g.SetClip(new Rectangle(1, TitleH, ClientSize.Width - 2, ClientSize.Height - TitleH - 1));
    // After this shift, body coordinates start at 0 just below the title strip.
    g.TranslateTransform(0, TitleH);
    Rectangle bgr = new Rectangle(0, 0, 960, 540);
    using (LinearGradientBrush bg = new LinearGradientBrush(bgr, Color.FromArgb(24, 10, 8), Color.FromArgb(5, 4, 4), 50f)) g.FillRectangle(bg, bgr);
    PaintRome(g);
    if (UseAsh) PaintAsh(g);
    // The shift is undone while the switches paint, so SwitchRect is used in the same client
    // coordinates as the mouse locations that ClickUp and SwitchMove pass to SwitchAt.
    g.TranslateTransform(0, -TitleH);
    PaintSwitches(g);
    g.TranslateTransform(0, TitleH);
    Rectangle logoRect = new Rectangle(470, 100, 450, 339);
    if (logo != null) using (System.Drawing.Imaging.ImageAttributes ia = new System.Drawing.Imaging.ImageAttributes()) {
      System.Drawing.Imaging.ColorMatrix cm = new System.Drawing.Imaging.ColorMatrix();
      // Matrix33 scales alpha, so the logo is drawn at 92% opacity.
      cm.Matrix33 = 0.92f;
      ia.SetColorMatrix(cm);
      g.DrawImage(logo, logoRect, 0, 0, logo.Width, logo.Height, GraphicsUnit.Pixel, ia);
    } else using (SolidBrush t = new SolidBrush(Gold)) Spaced(g, "SHADOW OF ROME", titleFont, t, 500, 190, 4f);
    using (SolidBrush gold = new SolidBrush(Gold)) using (SolidBrush bone = new SolidBrush(Bone)) using (SolidBrush ash = new SolidBrush(Ash)) using (SolidBrush dim = new SolidBrush(AshText)) using (SolidBrush faint = new SolidBrush(Color.FromArgb(150, 196, 158, 92))) using (Pen hr = new Pen(Color.FromArgb(110, 196, 158, 92), 1f)) {
      Spaced(g, "SHADOW OF ROME", subFont, faint, 92, 62, 3f);
      // Page 0 and any unlisted page show "PC PORT" in the dimmer brush; page 6 shows a controller
      // or keyboard title depending on mapPad.
      Spaced(g, page == 1 ? "GRAPHICS  ·  SPECIES" : (page == 2 ? "OPTIONS  ·  OPTIONES" : (page == 3 ? "MODS  ·  MVTATIONES" : (page == 4 ? "CONTROLS  ·  IMPERIVM" : (page == 5 ? "DEBUG  ·  INSPECTIO" : (page == 7 ? "SPEED TESTS  ·  PROBATIO" : (page == 6 ? (mapPad ? "CONTROLLER  ·  MANVS" : "KEYBOARD  ·  CLAVES") : "PC PORT")))))), subFont, page >= 1 ? faint : dim, 92, 88, 3f);
      g.DrawLine(hr, 92, 122, 420, 122);
      // Page 1 uses the graphics painter, page 6 the key map painter, every other page from 2 up
      // the shared painter, and anything below 1 the main item list.
      if (page == 1) PaintGraphics(g, gold, bone, ash, dim, faint); else if (page == 6) PaintMap(g, gold, bone, ash, dim, faint); else if (page >= 2) PaintSmall(g, gold, bone, ash, dim, faint); else {
        for (int i = 0; i < Items.Length; i++) {
          Rectangle r = PageBoxes[i];
          bool s = i == sel;
          if (s) Highlight(g, r, Ready[i], gold);
          // Items that are not ready are grey; a ready item is gold when selected and bone
          // otherwise.
          Spaced(g, Items[i], itemFont, Ready[i] ? (s ? gold : bone) : ash, r.X + 6, r.Y + 4, 3f);
          Spaced(g, Latin[i] + (Ready[i] ? "" : "  ·  COMING SOON"), latinFont, Ready[i] ? faint : dim, r.X + 8, r.Y + 29, 2f);
        }
      }
      // The status line is drawn only when message is non-empty.
      if (message != "") Spaced(g, message, latinFont, faint, 92, 482, 2f);
      g.DrawLine(hr, 92, 502, 420, 502);
      using (SolidBrush credit = new SolidBrush(Color.FromArgb(70, 66, 62))) g.DrawString("by Belmerel", smallFont, credit, 92, 510);
      using (SolidBrush version = new SolidBrush(Gold)) using (Font bold = new Font("Segoe UI", 10, FontStyle.Bold)) using (StringFormat right = new StringFormat()) {
        right.Alignment = StringAlignment.Far;
        // The far alignment puts the version text flush with the right edge of the 600 to 920 box.
        g.DrawString("VERSION " + Version, bold, version, new RectangleF(600, 510, 320, 24), right);
      }
    }
  }

  static void FirstStart() {
    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.ini");
    try {
      // Default settings are written next to the executable only if no file exists yet; a failed
      // write is ignored so the launcher still starts.
      if (!File.Exists(path)) File.WriteAllLines(path, FirstStartIni);
    } catch (Exception) { }
  }
  [STAThread] static void Main(string[] args) {
    Application.EnableVisualStyles();
    // This mode takes exactly a disc path and an output folder and never builds the form; on
    // failure the text goes to read-disc-error.txt in that folder and the exit code is 1.
    if (args.Length == 3 && args[0] == "--read-disc") {
      GameDisc source;
      string error = DiscOf(args[1], out source);
      if (error == "") error = ReadDisc(args[1], args[2], source);
      if (error != "") { File.WriteAllText(Path.Combine(args[2], "read-disc-error.txt"), error); Environment.Exit(1); }
      return;
    }
    // Only a plain start with no arguments creates the settings file.
    if (args.Length == 0) FirstStart();
    Launcher f = new Launcher();
    // The process exit code is the value SortDumps returns.
    if (args.Length == 1 && args[0] == "--sort-dumps") Environment.Exit(f.SortDumps());
    // The arguments are an output PNG path, then an optional page name, then an optional mode.
    if (args.Length >= 2 && args[0] == "--picture") {
      // Screenshot: set up the requested page, paint it and save it as PNG
      if (args.Length == 3 && args[2] == "play") f.message = f.Missing() != "" ? f.Missing() : "READY TO PLAY";
      if (args.Length == 3 && args[2] == "closed") f.message = f.ClosedMessage(3);
      // On the main list, options is item 1, controls item 3 and mods item 4.
      if (args.Length >= 3 && (args[2] == "options" || args[2] == "mods" || args[2] == "controls")) f.Choose(args[2] == "options" ? 1 : (args[2] == "controls" ? 3 : 4));
      if (args.Length >= 3 && (args[2] == "keyboard" || args[2] == "controller")) {
        // Both key map pages open through the controls item, and then the map opens for either
        // controller or keyboard.
        f.Choose(3); f.OpenMap(args[2] == "controller");
        string mode = args.Length == 4 ? args[3] : "";
        if (mode == "capture") f.ChooseMap(1); else if (mode == "dup") { f.ChooseMap(0); if (f.mapPad) f.SetPad("B"); else f.SetKey("C"); } else if (mode == "reserved") { f.ChooseMap(0); f.message = Refused("F9"); } else if (mode == "end") { for (int n = 0; n < f.MapCount - 1; n++) f.MapMove(1); } else if (mode == "reset") f.ChooseMap(7); else if (mode == "changed") { f.mapKeys[0] = "V"; f.mapKeys[3] = "X,SPACE"; f.mapPads[0] = "B"; f.mapPads[1] = "A"; f.swap = true; f.sel = 0; } else if (mode == "mouse" || mode == "mousedup") { string[] ms = new string[]{"MOUSE_LEFT","MOUSE_RIGHT","MOUSE_X1","MOUSE_X2","WHEEL_UP","WHEEL_DOWN","MOUSE_MIDDLE"}; for (int i=0;i<ms.Length;i++) { f.capture = i; f.SetKey(ms[i]); } f.sel = 6; if (mode == "mousedup") { f.ChooseMap(1); f.SetKey("MOUSE_LEFT"); } }
      }
      if (args.Length >= 3 && args[2] == "debug") { f.OpenDebug(); if (args.Length == 4 && args[3] == "changed") { f.dbg[0] = !f.dbg[0]; f.dbg[3] = !f.dbg[3]; f.dbg[8] = !f.dbg[8]; f.sel = 10; } }
      // A fourth argument of "changed" flips these two flags whichever page was chosen.
      if (args.Length == 4 && args[3] == "changed") { f.full = !f.full; f.mods = !f.mods; }
      if (args.Length >= 3 && args[2] == "graphics") { f.OpenGraphics();
        if (args.Length == 4 && args[3] == "cpu") f.useGpu=false; else if (args.Length == 4 && args[3] == "dx12") f.api=2;
        else if (args.Length == 4 && args[3] == "wide") { f.wide=1; f.sel=4; }
        else if (args.Length == 4 && args[3] == "21") { f.useGpu=true; f.wide=2; f.sel=4; f.message = "NOT MADE FOR THIS GAME: SOME VIEWS MAY SHOW FLAWS  ·  FILMS STAY 4:3, MENUS STRETCHED"; }
        else if (args.Length == 4 && args[3] == "50") { f.hz60=false; f.sel=5; }
        else if (args.Length == 4 && args[3] == "sharp") { f.useGpu=true; f.sharp=2; f.sel=2; }
        else if (args.Length == 4 && args[3] == "fxaa") { f.useGpu=true; f.fxaa=true; f.sel=3; }
        else if (args.Length == 4 && args[3] == "novsync") { f.useGpu=true; f.vsync=false; f.sel=6; }
        else if (args.Length == 4 && args[3] == "osd") { f.useGpu=true; f.showOsd=true; f.sel=7; }
        else if (args.Length == 4 && args[3] == "clean") { f.nopost=true; f.sel=8; f.message=f.Hint(); }
        else if (args.Length == 4 && args[3] == "nograin") { f.nopost=false; f.vignette=false; f.sel=8; f.message=f.Hint(); }
        else if (args.Length == 4 && args[3] == "original") { f.nopost=false; f.vignette=true; f.sel=8; f.message=f.Hint(); }
        else { int s; if (args.Length==4 && int.TryParse(args[3], out s)) { f.scale=s; f.sel=1; f.message=f.Hint(); } } }

      using (Bitmap shot = new Bitmap(f.ClientSize.Width, f.ClientSize.Height)) {
        // OnPaint is called directly on the bitmap's Graphics, so the form never has to be shown.
        using (Graphics gr = Graphics.FromImage(shot)) f.OnPaint(new PaintEventArgs(gr, f.ClientRectangle));
        shot.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
      }
    } else {
      // In a normal run the switches start from the saved settings.
      f.liveSnd = f.SavedMenuSnd; f.liveAsh = f.SavedAsh;
      if (f.DebugOn) f.message = "DEBUG TOOLS ON  ·  CTRL+D TO CHANGE THEM";
      Application.Run(f);
    }
  }

  void AshTick(object s, EventArgs e) {
    // UpdateFire runs on every tick; stepping the ash and repainting are skipped while the window
    // is minimized or the ash is off.
    UpdateFire();
    if (WindowState == FormWindowState.Minimized || !UseAsh) return;
    StepAsh();
    Invalidate();
  }
  void DragDown(object s, MouseEventArgs e) {
    // MouseAssigns gets the first claim on a press; otherwise a left press in the title strip away
    // from both buttons releases capture and sends a message to the window's own handle.
    if (MouseAssigns(e)) return;
    if (e.Button == MouseButtons.Left && e.Y < TitleH && TitleButton(e.Location) < 0) {
      ReleaseCapture();
      SendMessage(Handle, 161, (IntPtr)2, IntPtr.Zero);
    }
  }
  void ClearEat(object s, MouseEventArgs e) { eatClick = false; }
  void TitleLeave(object s, EventArgs e) {
    // A repaint happens only when a hovered button is actually left.
    if (titleHover >= 0) { titleHover = -1; Invalidate(); }
  }
  void TitleMove(object s, MouseEventArgs e) {
    int b = TitleButton(e.Location);
    if (b != titleHover) { titleHover = b; Invalidate(); }
  }
  void SwitchMove(object s, MouseEventArgs e) {
    int w = SwitchAt(e.Location);
    if (w != switchHover) {
      switchHover = w;
      Cursor = w >= 0 ? Cursors.Hand : Cursors.Default;
      Invalidate();
    }
  }
  void ItemMove(object s, MouseEventArgs e) {
    int h = Hit(e.Location);
    if (h != hover) {
      hover = h;
      // Hovering moves the selection only when capture is below 0.
      if (h >= 0 && capture < 0) sel = h;
      Invalidate();
    }
  }
  void WheelMove(object s, MouseEventArgs e) {
    if (WheelAssigns(e)) return;
    // Wheel-up scrolls the key map by -1 and wheel-down by +1, and only while no capture is
    // running.
    if (page == 6 && capture < 0) MapScroll(e.Delta > 0 ? -1 : 1);
  }
  void PadTick(object s, EventArgs e) { PollPad(); }
  void ClickUp(object s, MouseEventArgs e) {
    // A release flagged by eatClick is swallowed once and then cleared.
    if (eatClick) { eatClick = false; return; }
    int b = TitleButton(e.Location);
    if (b == 0) { WindowState = FormWindowState.Minimized; return; }
    if (b == 1) { Close(); return; }
    int w = SwitchAt(e.Location);
    if (w >= 0) {
      // Each switch change is written to the settings file at once.
      if (w == 0) { liveSnd = !liveSnd; WriteIni("menu_sounds", liveSnd ? "1" : "0"); }
      else { liveAsh = !liveAsh; WriteIni("background", liveAsh ? "1" : "0"); }
      Invalidate();
      return;
    }
    int h = Hit(e.Location);
    if (h < 0) return;
    // On the graphics page a right click steps the choice backward and any other button steps it
    // forward.
    if (page == 1) ChooseGraphics(h, e.Button == MouseButtons.Right ? -1 : 1);
    else if (page == 6) ClickMap(h, e.X);
    else if (page >= 2) {
      Rectangle value = valueRects[h];
      int x = e.X;
      // A click from 10 pixels left of the value box up to its middle steps backward; for a box at
      // X=300 with width 100, x from 290 to 349 gives -1 and 350 or more gives 1. A zero-width box
      // always gives 1.
      toggleDir = value.Width > 0 && x >= value.X - 10 && x < value.X + value.Width / 2 ? -1 : 1;
      ChooseSmall(h);
      // toggleDir is set back to 1 so any later ChooseSmall call steps forward.
      toggleDir = 1;
    } else Choose(h);
  }
}
