// Stand-in for the game program (one per disc, beside Launcher.exe), which is not rebuilt here.
// It reads the program file it is given, writes to SOR_LOG that it is loaded, a [sor-gs] line when
// SOR_GRAPHICS asks for the GPU and every SOR_ and SORGS_ variable it got, then ends with 0.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;

static class Game
{
    static int Main(string[] args)
    {
        string log = Environment.GetEnvironmentVariable("SOR_LOG") ?? "";
        using (TextWriter w = log == "" ? TextWriter.Null : new StreamWriter(new FileStream(log, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true })
        {
            byte[] elf;
            try { elf = File.ReadAllBytes(args[0]); }
            catch (Exception e) { w.WriteLine("[sor] cannot read the game code: " + e.Message); return 1; }
            w.WriteLine("[sor] ELF file loaded: " + args[0] + " (" + elf.Length + " bytes)");
            Thread.Sleep(1000);
            string graphics = Environment.GetEnvironmentVariable("SOR_GRAPHICS") ?? "";
            if (graphics.StartsWith("gpu")) w.WriteLine("[sor-gs] renderer asked for: " + graphics);
            var seen = new List<string>();
            foreach (DictionaryEntry v in Environment.GetEnvironmentVariables())
                if (((string)v.Key).StartsWith("SOR_") || ((string)v.Key).StartsWith("SORGS_")) seen.Add(v.Key + "=" + v.Value);
            seen.Sort(StringComparer.Ordinal);
            foreach (string s in seen) w.WriteLine("[sor] " + s);
            Thread.Sleep(2000);
        }
        return 0;
    }
}
