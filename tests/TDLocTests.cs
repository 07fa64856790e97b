/*
 * Drives TDLoc two ways: TDLoc.exe under mono with a ____01.ini in a fresh working directory, and
 * CTDLocMgr, CTDLocation, CTDLoc_Setting, CTDLoc_Log and Form1 called inside this process.
 * Positions come from the file Helpers.Position writes, which the watcher re-reads every 500 ms,
 * so tests wait with WaitFor or event timeouts instead of asserting at once.
 */
using System;
using System.Device.Location;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TDLoc;
using TDLoc.Log;
using TDLoc.Mgr;
using TDLoc.Setting;
using Xunit;

public class TDLocTests
{
    /// <summary>
    /// Location on, and one partner area of 100 m (0x64) around 35.681233, 139.767128.
    /// </summary>
    public const string PROFILE = "[Location]\nMode=1\n[MelbetecLN]\nEMConfig=0200,0,0\n"
        + "[MelbetecLN.Trigger]\nGFArea1=657E48,18D8F51,64\n";
    /// <summary>
    /// About 0.4 m from the area's centre (0.000003° on each axis), with an accuracy of 20 m;
    /// OUTSIDE is 0.01° further north, about 1.1 km, far beyond the 100 m radius.
    /// </summary>
    public const string INSIDE = "35.681236,139.767125,20";
    public const string OUTSIDE = "35.691236,139.767125,20";

    [Fact]
    public void KeepAlive_LogsTheFirstPositionToTheNamedFile()
    {
        string strDir = Helpers.InDir(PROFILE);
        Helpers.Position(INSIDE);
        string strLog = Path.Combine(strDir, "positions.txt");
        // /keep with a file name makes positions.txt in strDir the log the first fix goes to.
        using (Process p = Helpers.Start("TDLoc.exe", "/keep positions.txt", strDir))
        {
            bool bLogged = Helpers.WaitFor(() => File.Exists(strLog) && File.ReadAllText(strLog).Contains(INSIDE));
            // Killed rather than signalled: keep-alive only ends on a quit signal or a reload that
            // turns everything off.
            p.Kill();
            Assert.True(bLogged);
        }
    }

    [Fact]
    public void KeepAlive_NothingEnabled_EndsAtOnce()
    {
        string strOut;
        // No option means keep-alive; with Mode=0 nothing is enabled and it returns 0 without
        // waiting.
        Assert.Equal(0, Helpers.Run("TDLoc.exe", "", Helpers.InDir("[Location]\nMode=0\n"), out strOut));
    }

    [Fact]
    public void TwoLogFileNames_AreRefused()
    {
        string strOut;
        Assert.NotEqual(0, Helpers.Run("TDLoc.exe", "a.txt b.txt", Helpers.InDir(PROFILE), out strOut));
    }

    /// <summary>
    /// The keep-alive loop in this process, where the named events reach it.
    /// </summary>
    private static Task<int> KeepAliveInProcess(CTDLocMgr clsMgr)
    {
        Helpers.InDir(PROFILE);
        Helpers.Position(INSIDE);
        return Task.Factory.StartNew(clsMgr.DoAction2, TaskCreationOptions.LongRunning);
    }

    [Fact]
    public void KeepAlive_RunsTheGeofenceActionAndQuitsOnSignal()
    {
        var clsMgr = new CTDLocMgr();
        Task<int> task = KeepAliveInProcess(clsMgr);

        // WaitFor calls SetSignal_GeoFenceViolation every 100 ms, for up to 10 s, until it reports
        // true; TDHelper.log then shows that the geofence action ran.
        Assert.True(Helpers.WaitFor(CTDLocation.SetSignal_GeoFenceViolation));
        Assert.True(Helpers.WaitFor(() => File.Exists("TDHelper.log")));
        Assert.True(clsMgr.SetSignal_Quit());
        Assert.True(task.Wait(30000));
        Assert.Equal(0, task.Result);
    }

    [Fact]
    public void KeepAlive_EndsWhenAReloadTurnsEverythingOff()
    {
        var clsMgr = new CTDLocMgr();
        Task<int> task = KeepAliveInProcess(clsMgr);
        // TDLocationData.txt shows tracking has started; the profile is then rewritten before the
        // reload signal, so the reload reads Mode=0.
        Assert.True(Helpers.WaitFor(() => File.Exists("TDLocationData.txt")));

        File.WriteAllText("____01.ini", "[Location]\nMode=0\n");
        Assert.True(Helpers.WaitFor(clsMgr.SetSignal_Reload));
        Assert.True(task.Wait(30000));
        Assert.Equal(0, task.Result);
    }

    [Fact]
    public void SecondKeepAliveInstance_AsksTheFirstForAReading()
    {
        using (EventWaitHandle evGet = CTDLoc_Util.CreateEventWaitHandle(@"Global\TDLoc_GFlag"))
        using (var evHeld = new ManualResetEvent(false))
        using (var evOwned = new ManualResetEvent(false))
        {
            evGet.Reset();
            bool bFirstIsDuplicate = true;
            var thread = new Thread(() =>
            {
                // The first check runs on another thread, kept alive by evHeld until the asserts
                // end, so what it holds stays held by a thread other than the second check's.
                bFirstIsDuplicate = new CTDLocMgr().CheckDuplicateProcess();
                evOwned.Set();
                evHeld.WaitOne();
            });
            thread.Start();
            evOwned.WaitOne();

            Assert.False(bFirstIsDuplicate);
            Assert.True(new CTDLocMgr().CheckDuplicateProcess());
            // WaitOne(0) tests the event without blocking; the Reset at the start keeps an earlier
            // set from passing this.
            Assert.True(evGet.WaitOne(0));
            evHeld.Set();
            thread.Join();
        }
    }

    [Fact]
    public void Tracking_SignalsAViolationOutsideTheArea()
    {
        Helpers.InDir(PROFILE);
        Helpers.Position(INSIDE);
        var setting = new CTDLoc_Setting();
        Assert.True(setting.LoadSettings());
        // Ends the no-action time after start, which would otherwise mute the check.
        setting.SetNoActionTime(0);
        string strTempLog = Path.Combine(Path.GetTempPath(), "TDLocTemp" + DateTime.Now.ToString("dd") + ".log");
        long nTempLogLength = File.Exists(strTempLog) ? new FileInfo(strTempLog).Length : 0;

        using (EventWaitHandle evViolation = CTDLoc_Util.CreateEventWaitHandle("TDLoc_VFlag"))
        using (var clsLocation = new CTDLocation())
        {
            clsLocation.SetSettings(setting);
            clsLocation.StartLocationAsync("TDLocationData.txt");
            evViolation.Reset();
            // Inside the area no violation may come within 1.5 s, about three reads of the
            // position file.
            Assert.False(evViolation.WaitOne(1500));

            Helpers.Position(OUTSIDE);
            Assert.True(evViolation.WaitOne(5000));
        }
        using (var fs = new FileStream(strTempLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            fs.Seek(nTempLogLength, SeekOrigin.Begin);
            Assert.Contains("MSG: GeoFence violation.", new StreamReader(fs).ReadToEnd());
        }
    }

    [Fact]
    public void GetLocation_FillsTheWindowOrSaysWhyNot()
    {
        Helpers.Position(INSIDE);
        using (var form = new Form1())
        {
            form.Show();
            var button = (Button)form.Controls["buttonGet"];
            button.PerformClick();
            Assert.Equal("OK", form.Controls["textBox_Status"].Text);
            // The window shows five decimal places: 35.681236 becomes 35.68124 and 139.767125
            // becomes 139.76713.
            Assert.Equal("35.68124", form.Controls["textBox_Latitude"].Text);
            Assert.Equal("139.76713", form.Controls["textBox_Longitude"].Text);
            Assert.Equal("20", form.Controls["textBox_Accuracy"].Text);

            Helpers.Position("disabled");
            button.PerformClick();
            // "disabled" makes the watcher report Disabled and Denied; the window then says denied
            // and clears the position.
            Assert.Equal("denied", form.Controls["textBox_Status"].Text);
            Assert.Equal("", form.Controls["textBox_Latitude"].Text);
        }
    }

    [Fact]
    public void DataLog_KeepsItsLast50Lines()
    {
        string strLog = Path.Combine(Helpers.NewDir(), "data.txt");
        string[] lines = new string[200];
        for (int i = 0; i < lines.Length; i++) lines[i] = "old line " + (i + 1) + new string('.', 30);

        var log = new CTDLoc_Log();
        log.SetLogName(strLog);
        Assert.False(log.DeleteOldLog());       // no log yet: nothing to trim, and the trim stays due
        File.WriteAllLines(strLog, lines);
        Assert.True(log.SaveData(1.5, 2.5, 3));

        string[] kept = File.ReadAllLines(strLog);
        Assert.Equal(50, kept.Length);
        Assert.StartsWith("old line 152.", kept[0]);
        Assert.EndsWith(" 1.5,2.5,3", kept[49]);

        // A trim that fails, here on its temporary file, keeps the log and frees its mutex.
        File.WriteAllLines(strLog, lines);
        // A directory at the temporary file's path makes creating that file fail.
        Directory.CreateDirectory(strLog + ".tmp");
        log = new CTDLoc_Log();
        log.SetLogName(strLog);
        Assert.True(log.SaveData(1.5, 2.5, 3));
        // Save runs on another thread, since a mutex left held by this thread would still let this
        // thread in; 5 s bounds the wait if it is held.
        Assert.True(Task.Run(() => log.Save("next")).Wait(5000));
        // 200 old lines plus the SaveData line and "next": nothing was trimmed.
        Assert.Equal(202, File.ReadAllLines(strLog).Length);
    }

    [Fact]
    public unsafe void GetLocation2_WhileTracking_ReturnsItsOwnFix()
    {
        Helpers.InDir(PROFILE);
        Helpers.Position("");
        var setting = new CTDLoc_Setting();
        Assert.True(setting.LoadSettings());
        using (var clsTracking = new CTDLocation())
        using (var clsLocation = new CTDLocation())
        {
            clsTracking.SetSettings(setting);
            clsTracking.StartLocationAsync("TDLocationData.txt");
            // The tracking handler gets a position first, the one-shot watcher only later.
            var thread = new Thread(() =>
            {
                Thread.Sleep(300);
                // Calls the static handler with 35.7, 139.7, as a tracking fix would arrive, while
                // GetLocation2 is still waiting.
                CTDLocation.watcher_PositionChangedAsync(new GeoCoordinateWatcher(), new GeoPositionChangedEventArgs<GeoCoordinate>(
                    new GeoPosition<GeoCoordinate>(new GeoCoordinate(35.7, 139.7, 50))));
                Thread.Sleep(300);
                Helpers.Position(INSIDE);
            });
            thread.Start();
            double dLatitude = 0, dLongitude = 0, dAccuracy = 0;
            Assert.True(clsLocation.GetLocation2(true, &dLatitude, &dLongitude, &dAccuracy));
            thread.Join();
            // GetLocation2 returns its own watcher's INSIDE fix, not the 35.7, 139.7 handed to the
            // tracking handler.
            Assert.Equal(new[] { 35.681236, 139.767125, 20 }, new[] { dLatitude, dLongitude, dAccuracy });
        }
    }
}

public class GeofenceRuleTests
{
    private const double LNG = 139.767125;

    /// <summary>
    /// Exposes what LoadSettings keeps.
    /// </summary>
    private class SettingProbe : CTDLoc_Setting
    {
        public uint ExceptionRange { get { return m_nExceptionRange; } }
        public int ExceptionInterval { get { return m_nExceptionInterval; } }
    }

    private static SettingProbe Loaded(string strProfile, bool bAfterNoActionTime = true)
    {
        Helpers.InDir(strProfile);
        var setting = new SettingProbe();
        Assert.True(setting.LoadSettings());
        if (bAfterNoActionTime) setting.SetNoActionTime(0);
        // Lets the clock pass the zero-length no-action time before a check runs.
        Thread.Sleep(10);
        return setting;
    }

    [Fact]
    public void InsideTheAreaPasses_OutsideIsAViolation()
    {
        var setting = Loaded(TDLocTests.PROFILE);
        // 35.6812 is about 4 m from the centre's latitude 35.681233, inside 100 m; 35.6912 is
        // about 1.1 km north.
        Assert.True(setting.CheckGeofenceArea(35.6812, LNG, 20));
        Assert.False(setting.CheckGeofenceArea(35.6912, LNG, 20));
    }

    [Fact]
    public void TheNoActionTimeAfterStartMutesChecks()
    {
        var setting = Loaded(TDLocTests.PROFILE, false);
        // Without SetNoActionTime(0), even the point 1.1 km out passes.
        Assert.True(setting.CheckGeofenceArea(35.6912, LNG, 20));
    }

    [Fact]
    public void AFixLessAccurateThanTheThresholdCountsAsInside()
    {
        var setting = Loaded(TDLocTests.PROFILE + "AccuracyThreshold=50\n");
        // Accuracy 60 is worse than the threshold of 50, so the fix counts as inside; 40 is
        // checked and violates. The appended line falls under [MelbetecLN.Trigger], the last
        // section of PROFILE.
        Assert.True(setting.CheckGeofenceArea(35.6912, LNG, 60));
        Assert.False(setting.CheckGeofenceArea(35.6912, LNG, 40));
    }

    [Fact]
    public void AfterAViolation_TheIntervalThenTheExceptionAreaMuteChecks()
    {
        var setting = Loaded(TDLocTests.PROFILE);
        Assert.False(setting.CheckGeofenceArea(35.6912, LNG, 0));
        // The first violation starts the interval, so a point another 1.1 km north still passes.
        Assert.True(setting.CheckGeofenceArea(35.7012, LNG, 0));

        setting.SetExceptionIntervalTime(0);
        Thread.Sleep(10);
        Assert.True(setting.CheckGeofenceArea(35.6920, LNG, 0));     // 89 m from the last violation
        // 35.7012 lies about 1.1 km from the violation at 35.6912, beyond the exception area, so
        // it violates again.
        Assert.False(setting.CheckGeofenceArea(35.7012, LNG, 0));
    }

    [Fact]
    public void LoadSettings_ClampsAndSwitches()
    {
        var setting = Loaded("[Location]\nMode=1\nGetInterval=100\nExceptionRange=5\nExceptionInterval=5000\n"
            + "[MelbetecLN]\nEMConfig=0200,0,0\n[MelbetecLN.Trigger]\nGeofence=0,0\n");
        // GetInterval 100 is raised to 300, ExceptionRange 5 to 10, ExceptionInterval 5000 lowered
        // to 1440, and Geofence=0,0 turns the geofence off.
        Assert.Equal(300u, setting.GetInterval());
        Assert.Equal(10u, setting.ExceptionRange);
        Assert.Equal(1440, setting.ExceptionInterval);
        Assert.False(setting.IsGeoEnable());

        setting = Loaded("[Location]\nExceptionRange=20000\n[MelbetecLN]\nEMConfig=0100,0,0\n");
        // ExceptionRange 20000 is lowered to 10000; without Mode=1 and with EMConfig 0100, neither
        // tracking nor geofence is on.
        Assert.Equal(10000u, setting.ExceptionRange);
        Assert.False(setting.IsEnable());
        Assert.False(setting.IsGeoEnable());
    }

    [Fact]
    public void HubenyDistanceIsInMeters()
    {
        // 0.01° of latitude near 35.68° is about 1109 m; 0.01° of longitude there is about 905 m,
        // shrunk by cos(35.68°) ≈ 0.81.
        Assert.InRange(Module1.calcDistHubeny(35.68, LNG, 35.69, LNG), 1108.0, 1111.0);
        Assert.InRange(Module1.calcDistHubeny(35.68, 139.76, 35.68, 139.77), 904.0, 907.0);
    }
}
