using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

partial class Launcher
{
    static string Here { get { return AppDomain.CurrentDomain.BaseDirectory; } }

    // A launcher over a folder that holds only the given launcher.ini lines (none: no file).
    static Launcher Fresh(params string[] ini)
    {
        foreach (string f in new[] { "launcher.ini", "settings.ini" }) File.Delete(Path.Combine(Here, f));
        foreach (string d in new[] { "logs", "textures", "disc-eu", "disc-us", "reshade-layer" })
            if (Directory.Exists(Path.Combine(Here, d))) Directory.Delete(Path.Combine(Here, d), true);
        if (ini.Length > 0) File.WriteAllLines(Path.Combine(Here, "launcher.ini"), ini);
        return new Launcher();
    }

    static string Ini { get { return File.ReadAllText(Path.Combine(Here, "launcher.ini")); } }

    static int Run(string file, params string[] args)
    {
        var info = new ProcessStartInfo(file, string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\""))) { UseShellExecute = false, WorkingDirectory = Here };
        using (Process p = Process.Start(info)) { p.WaitForExit(); return p.ExitCode; }
    }

    // An ISO9660 image made by genisoimage from the files given as (path, text) pairs.
    static string MakeIso(string name, params string[] files)
    {
        string root = Path.Combine(Path.GetTempPath(), "iso-" + name);
        if (Directory.Exists(root)) Directory.Delete(root, true);
        for (int i = 0; i < files.Length; i += 2)
        {
            string f = Path.Combine(root, files[i]);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, files[i + 1]);
        }
        string iso = root + ".iso";
        Assert.Equal(0, Run("genisoimage", "-quiet", "-o", iso, "-V", "TEST", root));
        return iso;
    }

    static string EuropeanIso()
    {
        return MakeIso("eu", "SYSTEM.CNF", "BOOT2 = cdrom0:\\SLES_529.50;1\r\nVER = 1.00\r\n", "SLES_529.50", "not the port's program", "MODULES/PAD.IRX", "module");
    }
}

// xunit finds only public top-level classes, while a test must sit inside Launcher to reach its members:
// this runs each [Fact] of the classes nested in Launcher as a case of its own.
public class LauncherTests
{
    public static IEnumerable<object[]> Facts()
    {
        foreach (Type t in typeof(Launcher).GetNestedTypes(BindingFlags.Public))
            foreach (MethodInfo m in t.GetMethods())
                if (m.IsDefined(typeof(FactAttribute), false)) yield return new object[] { t.Name + "." + m.Name };
    }

    [Theory, MemberData(nameof(Facts))]
    public void Run(string name)
    {
        string[] p = name.Split('.');
        Type t = typeof(Launcher).GetNestedType(p[0]);
        try { t.GetMethod(p[1]).Invoke(Activator.CreateInstance(t), null); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }
}
