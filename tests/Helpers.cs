using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The tests share the working directory, the position file and named events: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Helpers
{
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

    public static string NewDir()
    {
        string strDir = Path.Combine(Path.GetTempPath(), "tdtest_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(strDir);
        return strDir;
    }

    /// <summary>
    /// Makes a new folder with the given ____01.ini the working directory of this process.
    /// </summary>
    public static string InDir(string strProfile)
    {
        string strDir = NewDir();
        File.WriteAllText(Path.Combine(strDir, "____01.ini"), strProfile);
        Environment.CurrentDirectory = strDir;
        return strDir;
    }

    /// <summary>
    /// What the location sensor stand-in reports.
    /// </summary>
    public static void Position(string strLine)
    {
        File.WriteAllText(Path.Combine(Path.GetTempPath(), "TDLocPosition.txt"), strLine);
    }

    public static Process Start(string strExe, string strArgs, string strDir)
    {
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, strExe) + "\" " + strArgs)
        {
            WorkingDirectory = strDir,
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        return Process.Start(psi);
    }

    public static int Run(string strExe, string strArgs, string strDir, out string strOut)
    {
        using (Process p = Start(strExe, strArgs, strDir))
        {
            strOut = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    public static bool WaitFor(Func<bool> condition, int nTimeoutMs = 10000)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > nTimeoutMs) return false;
            Thread.Sleep(100);
        }
        return true;
    }
}
