/*
 * Draws, steps and saves the launcher's small settings pages and its Graphics page, and reads a
 * PlayStation 2 disc image to set up the game's files. Each page edits working fields, which are
 * compared with their Saved* counterparts. A settings page writes its fields through WriteIni into
 * the one key=value settings file only from its save row, and then Back returns to the row that
 * opened the page. OnSmallKey and OnGraphicsKey move sel and hand rows to ChooseSmall and
 * ChooseGraphics. For discs, IsoFiles and IsoDir map every file on the image, DiscOf names the
 * disc from SYSTEM.CNF's BOOT2 line, and ReadDisc checks the boot program's SHA-1 and copies it
 * with SYSTEM.CNF and MODULES into a folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

internal partial class Launcher : Form {
  // the rows of a small page: name, value at the right, and the English line with its note below
  private void PaintSmall(Graphics g,Brush gold,Brush bone,Brush ash,Brush ashText,Brush dimGold) {
    string[] items=PageItems;
    // Any page other than 2, 4, 5 and 7 (the mods page 3, for one) takes its English lines from
    // MLatin.
    string[] latin=page==2?OLatin:page==4?CLatin:page==5?DLatin:page==7?TLatin:MLatin;
    int apply=ApplyRow;
    for(int e=0;e<items.Length;e++) {
      Rectangle box=PageBoxes[e];
      bool selected=e==sel;
      // Only the APPLY row can be dim, and only while nothing differs from the saved values.
      bool active=e==apply?SmallChanged:true;
      if(selected) Highlight(g,box,active,gold);
      Spaced(g,items[e],rowFont,!active?ash:selected?gold:bone,box.X+6,box.Y+6,2);
      string value=null;
      if(IsToggle(e)) {
        string v;
        // Speed-test page: vu1Eng 0, 1 and 2 show OURS, PCSX2 and COMPARE, and row 2 names the
        // upscale fix.
        if(page==7) v=e==0?(vu1Eng==1?"PCSX2":vu1Eng==2?"COMPARE":"OURS"):e==1?(timings?"ON":"OFF"):UpNames[upFix];
        else if(page==2) v=e==0?(full?"FULL SCREEN":"WINDOW"):e==1?bgmVol.ToString():e==2?seVol.ToString():smooth?"ON":"OFF";
        else if(page==4) {
          // Rows 0 and 1 of the controls page are CHANGE rows and are not reached here; the
          // default case is row 7.
          switch(e) {
            case 2: v=swap?"SWAPPED":"AS PS2"; break;
            case 5: v=mouseLook?"ON":"OFF"; break;
            case 6: v=mouseSpeed.ToString(); break;
            case 8: v=ToggleLabel(toggleBtn); break;
            case 3: v=invY?"INVERTED":"NORMAL"; break;
            case 4: v=invX?"INVERTED":"NORMAL"; break;
            default: v=mouseInvY?"INVERTED":"NORMAL"; break;
          }
        }
        else if(page==5) v=dbg[e]?"ON":"OFF";
        else v=(page==3 && e==2?texDump:e==1?reshade:mods)?"ON":"OFF";
        // The arrows show that Left and Right step the value.
        value="‹ "+v+" ›";
      }
      else if(page==4 && e<=1) value="CHANGE ›";
      if(value!=null) {
        // The value is right-aligned 6 pixels from the box edge, and its rectangle is kept in
        // valueRects for this row.
        int w=(int)SpacedWidth(g,value,valueFont,2);
        valueRects[e]=new Rectangle(box.Right-6-w,box.Y,w,box.Height);
        Spaced(g,value,valueFont,selected?gold:bone,box.Right-6-w,box.Y+9,2);
      }
      // The English line and its note share one line, joined by a dot only when the note is not
      // empty.
      string note=SmallDescribe(e);
      Spaced(g,latin[e]+(note!=""?"  ·  "+note:""),latinFont,active?dimGold:ashText,box.X+8,box.Y+29,2);
    }
  }
  // the toggle rows of a small page; the last two rows are APPLY and BACK
  private int ApplyRow { get { return PageItems.Length-2; } }
  /// <summary>
  /// On page 2, rows 4 and 5 open other pages, so only rows 0–3 step; on pages other than 2 and 4,
  /// every row above APPLY steps.
  /// </summary>
  private bool IsToggle(int row) { return page==4?row>=2 && row<=8:page==2?row<=3:row<ApplyRow; }
  private string ToggleLabel(int t) { return ToggleNames[t]; }
  private bool SmallChanged { get {
    // The volumes are read back from the game's own store on each call, so a change made there
    // also counts.
    if(page==2) return full!=SavedFull || bgmVol!=ReadGameVol("bgm") || seVol!=ReadGameVol("se") || smooth!=SavedSmooth;
    if(page==7) return vu1Eng!=SavedVu1 || timings!=SavedTimings || upFix!=SavedUpFix;
    if(page==5) return DebugChanged;
    if(page==3) return mods!=SavedMods || reshade!=SavedReshade || texDump!=SavedTexDump;
    // Any page other than 2, 3, 5 and 7 is treated as the controls page.
    return swap!=SavedSwap || invY!=SavedInvY || invX!=SavedInvX || mouseLook!=SavedMouseLook || mouseSpeed!=SavedMouseSpeed || mouseInvY!=SavedMouseInvY || toggleBtn!=SavedToggle;
  } }
  private string SmallDescribe(int row) {
    // With no change, APPLY and BACK both just leave the page.
    if(row==ApplyRow) return SmallChanged?"SAVE FOR THE NEXT PLAY":"NOTHING CHANGED";
    if(row==ApplyRow+1) return SmallChanged?"WITHOUT SAVING":"";
    // For example, three remapped keys give "3 CHANGED".
    if(page==4 && row<=1) { int n=row==0?keysChanged:padChanged; return n==0?"AS STANDARD":n+" CHANGED"; }
    return "";
  }
  // a toggle steps by toggleDir; the other rows open a page, save or leave
  private void ChooseSmall(int row) {
    PlayClick();
    sel=row;
    // toggleDir is -1 only while Left is being handled, so a click or Enter always steps forward.
    int d=toggleDir;
    if(IsToggle(row)) {
      // Adding 11 before % keeps the result in 0–10, because C#'s % keeps the sign: 0 with d=-1
      // gives 10, and 10 with d=+1 gives 0. Mouse speed further down stays in 1–10 the same way: 1
      // with d=-1 gives (1-1-1+10)%10+1=10.
      if(page==2) { if(row==0) full=!full; else if(row==1) bgmVol=(bgmVol+d+11)%11; else if(row==2) seVol=(seVol+d+11)%11; else smooth=!smooth; }
      else if(page==7) { if(row==0) vu1Eng=(vu1Eng+d+3)%3; else if(row==1) timings=!timings; else upFix=(upFix+d+UpNames.Length)%UpNames.Length; }
      else if(page==5) dbg[row]=!dbg[row];
      else if(page==3) { if(row==0) mods=!mods; else if(row==1) reshade=!reshade; else texDump=!texDump; }
      else if(row==2) swap=!swap;
      else if(row==3) invY=!invY;
      else if(row==4) invX=!invX;
      else if(row==5) mouseLook=!mouseLook;
      else if(row==6) mouseSpeed=(mouseSpeed-1+d+10)%10+1;
      else if(row==7) mouseInvY=!mouseInvY;
      else toggleBtn=(toggleBtn+d+ToggleNames.Length)%ToggleNames.Length;
      Invalidate();
    }
    else if(page==4 && row<=1) OpenMap(row==1);
    else if(page==2 && row==4) { page=7; vu1Eng=SavedVu1; timings=SavedTimings; upFix=SavedUpFix; sel=0; hover=-1; message=""; Invalidate(); }
    else if(page==2 && row==5) { OpenDebug(); debugFromOptions=true; }
    else if(row==ApplyRow && SmallChanged) {
      // The speed-test page (7) is the only page that falls through to SPEED TESTS.
      string name=page==2?"OPTIONS":page==3?"MODS":page==4?"CONTROLS":page==5?"DEBUG":"SPEED TESTS";
      // An exception from any write stops the rest; keys written before it stay in the file, and
      // the page stays open with its working values.
      try {
        if(page==2) { WriteIni("display",full?"fullscreen":"window"); WriteGameVols(bgmVol,seVol); WriteIni("smoothaudio",smooth?"1":"0"); }
        else if(page==7) { WriteIni("vu1engine",vu1Eng==0?"nostro":vu1Eng==2?"confronto":"pcsx2"); WriteIni("timings",timings?"1":"0"); WriteIni("upscalefix",upFix.ToString()); }
        else if(page==5) { for(int i=0;i<DKeys.Length;i++) WriteIni(DKeys[i],dbg[i]?"1":"0"); }
        else if(page==3) { WriteIni("mods",mods?"1":"0"); WriteIni("reshade",reshade?"1":"0"); WriteIni("texdump",texDump?"1":"0"); }
        else {
          // The controls are written in the file's own key names, with booleans as 1 or 0.
          WriteIni("swap",swap?"1":"0"); WriteIni("invert_y",invY?"1":"0"); WriteIni("invert_x",invX?"1":"0"); WriteIni("mouse_look",mouseLook?"1":"0");
          WriteIni("mouse_speed",mouseSpeed.ToString()); WriteIni("mouse_invert_y",mouseInvY?"1":"0"); WriteIni("toggle",toggleBtn.ToString());
        }
      } catch(Exception) {
        message="COULD NOT SAVE THE SETTINGS  ·  THE FOLDER MAY BE READ-ONLY: MOVE THE GAME TO DOCUMENTS";
        Invalidate();
        // The return keeps the page open, so the values can be applied again.
        return;
      }
      // The page is left only after every key is written.
      Back(name+" SAVED  ·  USED FROM THE NEXT PLAY");
    }
    else Back(row==ApplyRow+1 && SmallChanged?"NOT SAVED  ·  THE VALUES STAY AS THEY WERE":"");
  }
  private void OnSmallKey(KeyEventArgs e) {
    int n=PageItems.Length;
    // Up and Down wrap at both ends of the list.
    if(e.KeyCode==Keys.Down) { sel=(sel+1)%n; Invalidate(); }
    else if(e.KeyCode==Keys.Up) { sel=(sel+n-1)%n; Invalidate(); }
    else if((e.KeyCode==Keys.Left || e.KeyCode==Keys.Right) && IsToggle(sel)) { toggleDir=e.KeyCode==Keys.Left?-1:1; ChooseSmall(sel); toggleDir=1; }
    else if(e.KeyCode==Keys.Return || e.KeyCode==Keys.Space || e.KeyCode==Keys.X) ChooseSmall(sel);
    else if(e.KeyCode==Keys.Escape) ChooseSmall(ApplyRow+1);
  }
  /// <summary>
  /// The advice names the graphics setting only when the saved choice is the video card.
  /// </summary>
  private string ClosedMessage(int code) {
    return "THE GAME CLOSED RIGHT AWAY (ERROR "+code+")  ·  "+(SavedGpu?"SET GRAPHICS TO PROCESSOR OR CHOOSE YOUR DISC AGAIN":"PRESS PLAY AND CHOOSE YOUR DISC AGAIN");
  }
  // the note under the Graphics page for the selected row
  private string Hint() {
    // A missing video card file is shown before any other hint on row 0.
    if(sel==0 && !GpuInstalled) return "THE VIDEO CARD FILE (SOR-GS.DLL) IS MISSING  ·  DOWNLOAD THE PACKAGE AGAIN";
    else if(sel==8) return PostHint;
    return sel==1 && useGpu?"HIGHER IS SHARPER  ·  IF THE GAME SLOWS DOWN, CHOOSE A LOWER ONE":"";
  }
  // the Graphics page opens with the saved values
  private void OpenGraphics() {
    page=1;
    // Every working value starts from its saved copy, so Changed is false on opening.
    useGpu=SavedGpu; api=SavedApi; scale=SavedScale; wide=SavedWide; hz60=Saved60; vsync=SavedVsync;
    sharp=SavedSharp; fxaa=SavedFxaa; showOsd=SavedOsd; vignette=SavedVignette; nopost=SavedNoPost; fov=SavedFov;
    // The message starts as row 0's hint.
    sel=0; hover=-1; message=Hint();
    Invalidate();
  }
  // whether the page differs from the saved values
  private bool Changed { get {
    // Covers the same twelve values that OpenGraphics loads and ChooseGraphics writes.
    return useGpu!=SavedGpu || api!=SavedApi || scale!=SavedScale || wide!=SavedWide || hz60!=Saved60 || vsync!=SavedVsync
      || sharp!=SavedSharp || fxaa!=SavedFxaa || showOsd!=SavedOsd || vignette!=SavedVignette || nopost!=SavedNoPost || fov!=SavedFov;
  } }
  // leaves a page for the one it was opened from, on the row that opened it
  private void Back(string why) {
    int from=page;
    // The speed-test page, and a debug page opened from the options, return to page 2; every other
    // page returns to page 0.
    page=from==7 || (from==5 && debugFromOptions)?2:0;
    // Page 2 lands on the row that opened the sub-page (4 for speed tests, 5 for debug). On page
    // 0, options is row 1, graphics 2, controls 3 and mods 4.
    sel=page==2?(from==7?4:5):from==2?1:from==1?2:from==4?3:from==3?4:0;
    hover=-1; message=why;
    Invalidate();
  }
  // one step left (-1) or right (+1) on a Graphics row
  private void Step(int row,int d) {
    // Rows that need the video card do nothing on the processor. Scale and FOV restart at index 3
    // and 0 when the value is not in their tables. On the processor, row 4 flips wide between 0
    // and 1, and 2 becomes 0. Row 8 cycles three states: 0 no post-processing, 1 plain, 2
    // vignette.
    if(row==0 && GpuInstalled) {
      // Row 0 cycles four choices: index 0–2 is the video card with api 1–3, and index 3 is the
      // processor. With api 3 and d=+1, (2+1+4)%4=3 gives the processor; from the processor,
      // (3+1+4)%4=0 gives api 1.
      int a=((useGpu?api-1:3)+d+4)%4;
      // api is left as it was while on the processor.
      useGpu=a<3;
      if(useGpu) api=a+1;
    }
    else if(row==1 && useGpu) { int b=Array.IndexOf(Scales,scale); if(b<0) b=3; scale=Scales[(b+d+Scales.Length)%Scales.Length]; }
    else if(row==2 && useGpu) sharp=(sharp+d+3)%3;
    else if(row==3 && useGpu) fxaa=!fxaa;
    else if(row==4) wide=useGpu?(wide+d+3)%3:1-Math.Min(wide,1);
    else if(row==5) hz60=!hz60;
    else if(row==6 && useGpu) vsync=!vsync;
    else if(row==7 && useGpu) showOsd=!showOsd;
    else if(row==8) { int a=nopost?0:vignette?2:1; a=(a+d+3)%3; nopost=a==0; if(a!=0) vignette=a==2; }
    else if(row==9) { int b=Array.IndexOf(Fovs,fov); if(b<0) b=0; fov=Fovs[(b+d+Fovs.Length)%Fovs.Length]; }
    // The warnings for very wide screens and a wide FOV take the place of the row's hint.
    message=row==4 && wide>=2?"NOT MADE FOR THIS GAME: SOME VIEWS MAY SHOW FLAWS  ·  FILMS STAY 4:3, MENUS STRETCHED"
      :row==9 && fov>100?"ONLY THE PLAYING CAMERA  ·  FILMS AND THE GAME'S OWN SCENES STAY AS THEY ARE":Hint();
    Invalidate();
  }
  // rows 0-9 step, 10 saves, 11 leaves without saving
  private void ChooseGraphics(int i,int d) {
    PlayClick();
    sel=i;
    // Rows 0–9 only step and stay on the page.
    if(i<=9) Step(i,d);
    else if(i==10 && Changed) {
      // Any failing write ends the save with the page left open; keys already written stay in the
      // file.
      try {
        WriteIni("graphics",useGpu?"gpu":"cpu");
        WriteIni("api",api.ToString());
        WriteIni("scale",scale.ToString());
        // wide indexes ScreenNames, so it must stay within that table.
        WriteIni("screen",ScreenNames[wide]);
        WriteIni("framerate",hz60?"60":"50");
        WriteIni("vsync",vsync?"1":"0");
        WriteIni("sharpness",sharp.ToString());
        WriteIni("antialiasing",fxaa?"fxaa":"off");
        WriteIni("osd",showOsd?"1":"0");
        WriteIni("vignette",vignette?"1":"0");
        WriteIni("nopost",nopost?"1":"0");
        WriteIni("fov",fov.ToString());
      } catch(Exception) {
        message="COULD NOT SAVE THE SETTINGS  ·  THE FOLDER MAY BE READ-ONLY: MOVE THE GAME TO DOCUMENTS";
        Invalidate();
        return;
      }
      Back("GRAPHICS SAVED  ·  USED FROM THE NEXT PLAY");
    }
    else Back(i==11 && Changed?"NOT SAVED  ·  THE GRAPHICS STAY AS THEY WERE":"");
  }
  private void OnGraphicsKey(KeyEventArgs e) {
    // Moving the selection shows the new row's hint.
    int n=GItems.Length;
    if(e.KeyCode==Keys.Down) { sel=(sel+1)%n; message=Hint(); Invalidate(); }
    else if(e.KeyCode==Keys.Up) { sel=(sel+n-1)%n; message=Hint(); Invalidate(); }
    else if(e.KeyCode==Keys.Left && sel<=9) Step(sel,-1);
    else if(e.KeyCode==Keys.Right && sel<=9) Step(sel,1);
    else if(e.KeyCode==Keys.Return || e.KeyCode==Keys.Space || e.KeyCode==Keys.X) ChooseGraphics(sel,1);
    else if(e.KeyCode==Keys.Escape) ChooseGraphics(11,1);
  }
  // the short note beside each Graphics row's value
  private string Describe(int i) {
    if(i==0) return !GpuInstalled?"VIDEO CARD FILE MISSING":useGpu?"PCSX2'S GS  ·  SHARP, UPSCALED":"THE PORT'S OWN  ·  PS2 SIZE";
    else if(i==1) return !useGpu?"ONLY WITH THE VIDEO CARD":(680*scale)+"×"+(510*scale)+(scale==1?"  ·  AS ON THE PS2":scale==6?"  ·  HEAVY":scale==MaxScale?"  ·  VERY HEAVY":"");
    else if(i==2) return !useGpu?"ONLY WITH THE VIDEO CARD":sharp==0?"AS ON THE PS2":sharp==1?"CRISPER TEXTURES AND EDGES":"CRISPEST, A MODERN LOOK";
    else if(i==3) return !useGpu?"ONLY WITH THE VIDEO CARD":fxaa?"SOFTER EDGES AND TEXT":"SHARP, EDGES MAY BE JAGGED";
    else if(i==4) return wide>=2?"NOT MADE FOR IT, MAY SHOW FLAWS":wide==1?"WIDER VIEW, FOR WIDE MONITORS":"AS ON THE PS2";
    else if(i==5) return hz60?"SMOOTH ON MODERN SCREENS":"AS THE EUROPEAN PS2";
    else if(i==6) return !useGpu?"ONLY WITH THE VIDEO CARD":vsync?"IN STEP WITH THE SCREEN":"SHOWN AS SOON AS READY";
    else if(i==7) return !useGpu?"ONLY WITH THE VIDEO CARD":showOsd?"FPS AND STUTTERS ON SCREEN":"CLEAN SCREEN";
    else if(i==8) return nopost?"NO BLUR, GLOW OR GRAIN · BY DRASATO":vignette?"AS ON THE PS2: GRAIN AND HAZE":"NO GRAIN, NO HAZE";
    else if(i==9) return fov==100?"AS ON THE PS2":fov==110?"A LITTLE WIDER":fov==120?"WIDER, SEE MORE AROUND":"WIDEST, EDGES MAY SHOW FLAWS";
    else if(i==10) return Changed?"SAVE FOR THE NEXT PLAY":"NOTHING CHANGED";
    // Row 11, BACK.
    return Changed?"WITHOUT SAVING":"";
  }
  // the settings file: one key=value per line; "" when the key or the file is missing
  private string ReadIni(string key) {
    // The file is read again on each call. The first line that starts with key= wins, so "fov"
    // does not match a "fovx=" line.
    if(File.Exists(IniPath))
      foreach(string line in File.ReadAllLines(IniPath)) if(line.StartsWith(key+"=")) return line.Substring(key.Length+1).Trim();
    return "";
  }
  // replaces the key's line; a null value removes it; blank lines are dropped
  private void WriteIni(string key,string value) {
    List<string> lines=new List<string>();
    if(File.Exists(IniPath))
      foreach(string line in File.ReadAllLines(IniPath)) if(!line.StartsWith(key+"=") && line.Trim()!="") lines.Add(line);
    // The new line goes to the end of the file rather than to the old line's place.
    if(value!=null) lines.Add(key+"="+value);
    // The whole file is rewritten, and an IO error here reaches the caller's catch.
    File.WriteAllLines(IniPath,lines);
  }
  private string ReadIso() { return ReadIni("iso"); }
  // the game's own serial; the settings file records which one, so Play prepares the right one
  private GameDisc CurrentDisc { get {
    // The disc is found once and cached in gameDisc.
    if(gameDisc==null) {
      string s=ReadIni("serial");
      gameDisc=GameDiscs[0]; // with no serial recorded, the first disc
      // When more than one disc has the serial, the last one wins.
      foreach(GameDisc d in GameDiscs) if(d.Serial==s) gameDisc=d;
    }
    return gameDisc;
  } }
  private string Serial { get { return CurrentDisc.Serial; } }
  // the textures folder: the game folder's textures\<serial>
  private string TexDir { get { return Path.Combine(dir,"textures",Serial); } }
  // moves each file of TexDir's dumps folder into the folder of the first pack whose pattern takes it;
  // 0 when sorted, 1 when there is no dumps folder or a file could not be moved
  private int SortDumps() {
    string dumps=Path.Combine(TexDir,"dumps");
    if(!Directory.Exists(dumps)) return 1;
    int failed=0;
    // Packs rows hold a subfolder at [p,0] and a search pattern at [p,1]. A file that is moved is
    // gone before later packs are searched, so the first matching pack takes it. Files that match
    // no pack stay in dumps.
    for(int p=0;p<Packs.GetLength(0);p++)
      foreach(string f in Directory.GetFiles(dumps,Packs[p,1])) {
        try {
          string to=Path.Combine(TexDir,Packs[p,0],Path.GetFileName(f));
          Directory.CreateDirectory(Path.GetDirectoryName(to));
          // A file already at the destination is replaced.
          if(File.Exists(to)) File.Delete(to);
          File.Move(f,to);
        } catch(Exception) { failed++; }
      }
    // The loop runs on after a failure, so every other file is still moved.
    return failed==0?0:1;
  }
  private string Exe { get { return Path.Combine(dir,CurrentDisc.ExeName); } }
  // the disc's folder beside the game's folder when it holds the program, otherwise inside it
  private string DiscFolder { get { string p=Path.GetFullPath(Path.Combine(dir,"..\\"+CurrentDisc.FolderName)); return File.Exists(Path.Combine(p,CurrentDisc.ElfName))?p:Path.Combine(dir,CurrentDisc.FolderName); } }
  /// <summary>
  /// The boot program inside DiscFolder, which prefers the folder beside the game folder.
  /// </summary>
  private string Elf { get { return Path.Combine(DiscFolder,CurrentDisc.ElfName); } }
  private string Missing() {
    string exe=CurrentDisc.ExeName.ToUpperInvariant();
    // A file that is missing is reported before the PE check.
    if(!File.Exists(Exe)) return "THE GAME FILE ("+exe+") IS MISSING  ·  DOWNLOAD AND UNZIP THE PACKAGE AGAIN";
    else if(!IsProgram(Exe)) return "THE GAME FILE ("+exe+") IS DAMAGED  ·  DOWNLOAD AND UNZIP THE PACKAGE AGAIN";
    return "";
  }
  // which of the known discs an image is, from the program its SYSTEM.CNF boots; "" when found, else the reason
  private static string DiscOf(string iso,out GameDisc found) {
    found=null;
    try {
      using(FileStream f=new FileStream(iso,FileMode.Open,FileAccess.Read)) {
        Dictionary<string,long[]> all=IsoFiles(f);
        // SYSTEM.CNF is the file that names the program a PS2 boots.
        if(!all.ContainsKey("/SYSTEM.CNF")) return "THIS IS NOT A PLAYSTATION 2 GAME DISC  ·  CHOOSE YOUR SHADOW OF ROME .ISO";
        long[] cl=all["/SYSTEM.CNF"];
        // Only up to 4096 bytes are read, starting at the file's first sector.
        string cnf=Encoding.ASCII.GetString(ReadAt(f,cl[0]*2048,(int)Math.Min(cl[1],4096)));
        string boot="";
        foreach(string raw in cnf.Split('\n')) {
          string line=raw.Trim();
          // Later BOOT2 lines overwrite earlier ones, so the last one counts.
          if(!line.StartsWith("BOOT2",StringComparison.OrdinalIgnoreCase)) continue;
          int eq=line.IndexOf('='); if(eq<0) continue;
          boot=line.Substring(eq+1).Trim();
          // Drive, folders and the ";1" version are cut: "cdrom0:\SLES_529.50;1" gives
          // "SLES_529.50".
          int sl=boot.LastIndexOfAny(new char[]{'\\','/',':'}); if(sl>=0) boot=boot.Substring(sl+1);
          int sc=boot.IndexOf(';'); if(sc>=0) boot=boot.Substring(0,sc);
          boot=boot.ToUpperInvariant();
        }
        foreach(GameDisc d in GameDiscs) if(d.Boot==boot) { found=d; return ""; }
        // An empty boot means no usable BOOT2 line was found.
        if(boot=="") return "THIS IS NOT A PLAYSTATION 2 GAME DISC  ·  CHOOSE YOUR SHADOW OF ROME .ISO";
        // SLES_529.50 is shown as SLES-52950.
        return "THIS DISC IS "+boot.Replace('_','-').Replace(".","")+"  ·  ONLY THE EUROPEAN (SLES-52950) AND AMERICAN (SLUS-20902) SHADOW OF ROME WORK";
      }
    } catch(InvalidDataException) { return "THIS FILE IS NOT A DISC IMAGE OR IS DAMAGED  ·  CHOOSE YOUR SHADOW OF ROME .ISO"; }
      catch(Exception) { return "COULD NOT READ THE DISC  ·  CLOSE PROGRAMS THAT USE IT, OR COPY THE .ISO TO THIS PC AND RETRY"; }
  }
  private static bool IsProgram(string path) {
    try { using(FileStream f=new FileStream(path,FileMode.Open,FileAccess.Read)) { byte[] h=ReadAt(f,0,64);
      // The first two bytes must be the DOS header's MZ.
      if(h[0]!=0x4D || h[1]!=0x5A) return false;  // 'MZ'
      int e=BitConverter.ToInt32(h,60);           // the offset of the file's own header
      if(e<=0 || e>f.Length-6) return false;
      byte[] n=ReadAt(f,e,6);                     // 'PE', bitness (file_header.Machine)
      // The PE signature must be followed by machine type 0x8664, so only x86-64 programs pass.
      return n[0]==0x50 && n[1]==0x45 && n[2]==0 && n[3]==0 && BitConverter.ToUInt16(n,4)==0x8664;
    } } catch(Exception) { return false; }
  }
  // the program's hash with the range that differs between builds zeroed
  private static bool SameCode(byte[] elf) {
    if(elf.Length<=SectorListsTo) return false;
    // A copy is cleared so the caller's bytes are unchanged.
    byte[] code=(byte[])elf.Clone();
    Array.Clear(code,SectorListsFrom,SectorListsTo-SectorListsFrom);
    // Hex is lower-cased without dashes to match CodeSha1's form.
    using(SHA1 h=SHA1.Create()) return BitConverter.ToString(h.ComputeHash(code)).Replace("-","").ToLowerInvariant()==CodeSha1;
  }
  // the files on the image: path (e.g. /SLES_529.50) -> {first sector, byte length}; any depth of folders, names upper-cased
  private static Dictionary<string,long[]> IsoFiles(FileStream f) {
    Dictionary<string,long[]> all=new Dictionary<string,long[]>();
    // The primary volume descriptor sits at sector 16, which is 16×2048 bytes in.
    byte[] pvd=ReadAt(f,32768,2048);
    if(pvd[1]!=0x43 || pvd[2]!=0x44 || pvd[3]!=0x30 || pvd[4]!=0x30 || pvd[5]!=0x31) throw new InvalidDataException("NOT A DISC IMAGE (ISO9660)");
    // The root folder's extent sector and size are read from the root record, at offsets 158 and
    // 166.
    IsoDir(f,BitConverter.ToUInt32(pvd,158),BitConverter.ToUInt32(pvd,166),"",all,0);
    return all;
  }
  // one folder's records, under the prefix of its path; folders deeper than 8 levels are skipped
  private static void IsoDir(FileStream f,long lba,long size,string prefix,Dictionary<string,long[]> all,int depth) {
    if(depth>8) return;
    // At most 1 MB of a folder is read.
    byte[] dir=ReadAt(f,lba*2048,(int)Math.Min(size,1<<20));
    for(int p=0;p<dir.Length;) {
      // A zero-length record pads to the end of its sector, so the scan jumps to the next 2048
      // boundary.
      int rec=dir[p]; if(rec==0) { p=(p/2048+1)*2048; continue; }
      if(p+33>dir.Length) return;
      // Each record gives its extent sector at +2, its size at +10, its flags at +25 and its name
      // length at +32.
      long at=BitConverter.ToUInt32(dir,p+2),len=BitConverter.ToUInt32(dir,p+10);
      int flags=dir[p+25];
      int nl=dir[p+32];
      string name=Encoding.ASCII.GetString(dir,p+33,Math.Min(nl,dir.Length-p-33));
      p+=rec;
      // Records named 0 and 1 are the folder itself and its parent.
      if(nl==1 && (name[0]==0 || name[0]==1)) continue;  // its own · and parent .. records
      name=prefix+"/"+name.Split(';')[0].ToUpperInvariant();
      // Flag bit 2 marks a folder. A repeated path keeps the last record.
      if((flags&2)!=0) IsoDir(f,at,len,name,all,depth+1); else all[name]=new long[]{at,len};
    }
  }
  // n bytes from pos: a read may return only part of what was asked, so it repeats until done or at the end
  private static byte[] ReadAt(FileStream f,long pos,int n) {
    byte[] r=new byte[n];
    f.Seek(pos,SeekOrigin.Begin);
    // Bytes past the end of the file stay zero.
    for(int k=0;k<n;) { int got=f.Read(r,k,n-k); if(got<=0) break; k+=got; }
    return r;
  }
  // checks the image's boot program against the disc's hash and copies SYSTEM.CNF, MODULES and the program into folder;
  // "" when done, else the reason
  private static string ReadDisc(string iso,string folder,GameDisc disc) { try {
    using(FileStream f=new FileStream(iso,FileMode.Open,FileAccess.Read)) {
      Dictionary<string,long[]> all=IsoFiles(f);
      // the disc's own game: the program it boots
      string boot="/"+disc.Boot;
      if(!all.ContainsKey(boot)) return "THIS IS NOT THE "+disc.Name+" DISC ("+disc.Serial+")  ·  CHOOSE YOUR SHADOW OF ROME .ISO AGAIN";
      // The whole boot program is read into memory for hashing and patching.
      long[] bl=all[boot]; byte[] elf=ReadAt(f,bl[0]*2048,(int)bl[1]);
      string got; using(SHA1 h=SHA1.Create()) got=BitConverter.ToString(h.ComputeHash(elf)).Replace("-","").ToLowerInvariant();
      // The build-independent match is tried only for the disc whose hash is EuropeanElfSha1.
      bool known=got==disc.Sha1 || (disc.Sha1==EuropeanElfSha1 && SameCode(elf));
      if(!known) return "THIS DISC'S GAME IS A DIFFERENT VERSION OF "+disc.Serial+"  ·  ONLY THE DISCS THE PORT WAS MADE ON WORK";
      // loadable segments with no file data that reach past 32 MB are switched off
      uint ph=BitConverter.ToUInt32(elf,28); int ps=BitConverter.ToUInt16(elf,42),pn=BitConverter.ToUInt16(elf,44);
      for(int i=0;i<pn;i++) { int ep=(int)ph+i*ps; uint t=BitConverter.ToUInt32(elf,ep),vaddr=BitConverter.ToUInt32(elf,ep+8),fileSize=BitConverter.ToUInt32(elf,ep+16),memSize=BitConverter.ToUInt32(elf,ep+20);
        // Type 1 is a loadable segment; setting it to 0 makes it a null entry. 32L<<20 is 33554432
        // bytes.
        if(t==1 && fileSize==0 && vaddr+(long)memSize>(32L<<20)) elf[ep]=elf[ep+1]=elf[ep+2]=elf[ep+3]=0; }
      Directory.CreateDirectory(Path.Combine(folder,"MODULES"));
      // The trailing separator makes the prefix check match whole folders only.
      string modules=Path.GetFullPath(Path.Combine(folder,"MODULES")).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
      foreach(KeyValuePair<string,long[]> e in all) { string dest=null;
        if(e.Key=="/SYSTEM.CNF") dest=Path.Combine(folder,"SYSTEM.CNF");
        else if(e.Key.StartsWith("/MODULES/")) { string p=Path.GetFullPath(Path.Combine(folder,"MODULES",e.Key.Substring(9))); if(p.StartsWith(modules,StringComparison.OrdinalIgnoreCase)) dest=p; }
        if(dest!=null) File.WriteAllBytes(dest,ReadAt(f,e.Value[0]*2048,(int)e.Value[1])); }
      // Writing to .part first means the program's own name appears only once all its bytes are on
      // disk.
      string tmp=Path.Combine(folder,disc.ElfName+".part"); File.WriteAllBytes(tmp,elf); string main=Path.Combine(folder,disc.ElfName); if(File.Exists(main)) File.Delete(main); File.Move(tmp,main);
    }
    // "" means done, as with DiscOf.
    return "";
  } catch(InvalidDataException) { return "THIS FILE IS NOT A DISC IMAGE OR IS DAMAGED  ·  CHOOSE YOUR SHADOW OF ROME .ISO"; }
    catch(Exception) { return "COULD NOT READ THE DISC  ·  CLOSE PROGRAMS THAT USE IT, OR COPY THE .ISO TO THIS PC AND RETRY"; } }
}
