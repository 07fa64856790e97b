/*
 * These tests run TDSimChk.exe end to end and call its helper types directly. The end-to-end tests
 * build a fresh directory holding a profile and a comma-separated SIM text file, run the program
 * there, and check its exit code, its output and its dated log. The direct tests cover several
 * things: how the SIM fields are read and mapped, how SimInfo clears itself, how log levels filter
 * output, signalling named events, parsing command lines, and converting times to Unix seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using CalnoRex;
using TDSimChk;
using Xunit;

public class TDSimChkTests
{
    /// <summary>
    /// Turns SimWatch on, and sets Target=1, which the first test expects to be reported as
    /// "ChangeSim".
    /// </summary>
    private const string PROFILE = "[SimWatch]\nEnable=1\nTarget=1\n";

    /// <summary>
    /// Writes the profile as ____01.ini. It writes the SIM file only when strSim is non-null, so
    /// passing null leaves no file, and every SIM read fails.
    /// </summary>
    private static string SimDir(string strProfile, string strSim)
    {
        string strDir = Helpers.NewDir();
        File.WriteAllText(Path.Combine(strDir, "____01.ini"), strProfile);
        if (strSim != null) File.WriteAllText(Path.Combine(strDir, "TDMBN_SIM.txt"), strSim);
        return strDir;
    }

    [Fact]
    public void ReportsTheTargetAndTheSim()
    {
        string strOut;
        // The file holds phone, ICCID and IMSI in that order, so the report must show 440101 as
        // the IMSI and 8981001 as the ICCID.
        Assert.Equal(0, Helpers.Run("TDSimChk.exe", "", SimDir(PROFILE, "0901234,8981001,440101\n"), out strOut));
        Assert.Contains("Target : ChangeSim", strOut);
        Assert.Contains("Phone number : 0901234", strOut);
        Assert.Contains("IMSI : 440101", strOut);
        Assert.Contains("ICCID : 8981001", strOut);
    }

    [Fact]
    public void AModemWithoutASim_SaysNoSim()
    {
        string strOut;
        // An empty SIM file still exits with 0 and reports no SIM, rather than counting as a
        // failure.
        Assert.Equal(0, Helpers.Run("TDSimChk.exe", "", SimDir(PROFILE, ""), out strOut));
        Assert.Contains("No SIM.", strOut);
    }

    [Fact]
    public void NoDevice_RetriesThenLogsTheFailure()
    {
        string strOut;
        var sw = Stopwatch.StartNew();
        Assert.NotEqual(0, Helpers.Run("TDSimChk.exe", "", SimDir(PROFILE, null), out strOut));
        // The 19–29 s window leaves room for process startup and timing slack around the waits.
        Assert.InRange(sw.ElapsedMilliseconds, 19000, 29000);     // 5 tries, 5 seconds apart

        string strLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CalnoRex", "TDSimChk", "TDSimChk" + DateTime.Now.ToString("yyyyMMdd") + ".log");
        Assert.Contains("GetSimInfo failed 5 times", File.ReadAllText(strLog));
    }

    [Fact]
    public void SimWatchOff_EndsWith0()
    {
        string strOut;
        // With Enable=0, the program stops with exit code 0 even though valid SIM data is present.
        Assert.Equal(0, Helpers.Run("TDSimChk.exe", "", SimDir("[SimWatch]\nEnable=0\n", "1,2,3"), out strOut));
        Assert.Contains("SimWatch is off.", strOut);
    }

    [Fact]
    public void WithoutTheHelper_SettingsFallBackToTheirDefaults()
    {
        string strOut;
        string strDir = SimDir(PROFILE, "1,2,3");
        // The executable runs alone from the temp directory, away from the other files in
        // Helpers.Bin. SimWatch then reads as off even though the profile enables it.
        File.Copy(Path.Combine(Helpers.Bin, "TDSimChk.exe"), Path.Combine(strDir, "TDSimChk.exe"));
        Assert.Equal(0, Helpers.Run(Path.Combine(strDir, "TDSimChk.exe"), "", strDir, out strOut));
        Assert.Contains("SimWatch is off.", strOut);
    }

    [Fact]
    public void GetSimInfo_ReadsPhoneIccidImsiInThatOrder()
    {
        Helpers.InDir("");
        string strTelno = "x", strImsi = "x", strIccid = "x";
        using (var mbn = new WrapTDMBN())
        {
            File.WriteAllText("TDMBN_SIM.txt", "0901234,8981001,440101");
            Assert.Equal((uint)TD_MBN_RET.SUCCESS, mbn.GetSimInfo(ref strTelno, ref strImsi, ref strIccid));
            // Results come back as phone, IMSI, ICCID, which is a different order from the fields
            // in the file.
            Assert.Equal(new[] { "0901234", "440101", "8981001" }, new[] { strTelno, strImsi, strIccid });

            File.WriteAllText("TDMBN_SIM.txt", "0901234,8981001");
            mbn.GetSimInfo(ref strTelno, ref strImsi, ref strIccid);
            // A missing third field leaves the IMSI empty while the other two are still filled in.
            Assert.Equal(new[] { "0901234", "", "8981001" }, new[] { strTelno, strImsi, strIccid });

            File.Delete("TDMBN_SIM.txt");
            // With no file, the call returns HANDLE and leaves the ref values from the previous
            // call untouched.
            Assert.Equal((uint)TD_MBN_RET.HANDLE, mbn.GetSimInfo(ref strTelno, ref strImsi, ref strIccid));
            Assert.Equal("0901234", strTelno);
        }
    }

    [Fact]
    public void SimInfo_WithoutAnImsiHoldsNoSim()
    {
        // An empty IMSI blanks the phone number, IMSI and ICCID but keeps the timestamp.
        var simInfo = new SimInfo("0901234", "", "8981001", "100");
        Assert.Equal(new[] { "", "", "", "100" },
            new[] { simInfo.m_strTelNo, simInfo.m_strImsi, simInfo.m_strIccid, simInfo.m_strDatetime });

        simInfo.Update("0901234", "440101", "8981001", "200");
        Assert.Equal("0901234", simInfo.m_strTelNo);
        // A null IMSI passed to Update clears the fields the same way an empty one does.
        simInfo.Update("0901234", null, "8981001", "300");
        Assert.Equal(new[] { "", "", "", "300" },
            new[] { simInfo.m_strTelNo, simInfo.m_strImsi, simInfo.m_strIccid, simInfo.m_strDatetime });
    }

    [Fact]
    public void DebugLevels_FilterTheLog()
    {
        string strLog = Path.Combine(Helpers.NewDir(), "debug.log");
        TD_Debug.ConfigOutputFile(strLog);
        try
        {
            // At "warning", warning lines are written and info lines are dropped.
            Assert.True(TD_Debug.SetSettingLevel("warning"));
            TD_Debug.WriteLine(TD_Debug.LEVEL.warning, "one");
            TD_Debug.WriteLine(TD_Debug.LEVEL.info, "two");
            // An exception is logged with its type, its HRESULT in hex and its message.
            TD_Debug.WriteLine(TD_Debug.LEVEL.warning, new COMException("six", unchecked((int)0x80070005)));

            // Numeric level 4 lets info lines through.
            Assert.True(TD_Debug.SetSettingLevel(4));
            TD_Debug.WriteLine(TD_Debug.LEVEL.info, "three");

            // The name "Error" and the number 7 are rejected with false, while 1 is accepted.
            Assert.False(TD_Debug.SetSettingLevel("Error"));
            TD_Debug.WriteLine(TD_Debug.LEVEL.critical, "four");
            Assert.True(TD_Debug.SetSettingLevel(1));
            Assert.False(TD_Debug.SetSettingLevel(7));
            TD_Debug.WriteLine(TD_Debug.LEVEL.critical, "five");

            string strText = File.ReadAllText(strLog);
            Assert.Contains("\tone", strText);
            Assert.DoesNotContain("\ttwo", strText);
            Assert.Contains("\tthree", strText);
            Assert.DoesNotContain("\tfour", strText);
            Assert.DoesNotContain("\tfive", strText);
            Assert.Contains("COMException (0x80070005): six", strText);
        }
        finally
        {
            // TD_Debug is static, so its level and output file are reset here to keep later tests
            // unaffected.
            TD_Debug.SetSettingLevel(TD_Debug.LEVEL.error);
            TD_Debug.ConfigOutputFile("");
        }
    }

    [Fact]
    public void SignalEvent_ReturnsTheHResultWhenNoProcessHoldsTheName()
    {
        // A GUID suffix keeps the name from matching any event another process holds.
        string strName = "TDTest_" + Guid.NewGuid().ToString("N");
        // With no event under that name, SignalEvent returns the HResult of
        // WaitHandleCannotBeOpenedException. Once the event exists, it returns 0 and leaves the
        // event set.
        Assert.Equal(new WaitHandleCannotBeOpenedException().HResult, TD_ShareEvent.SignalEvent(strName));
        using (EventWaitHandle ewh = TD_ShareEvent.CreateEventWaitHandle(strName))
        {
            Assert.Equal(0, TD_ShareEvent.SignalEvent(strName));
            Assert.True(ewh.WaitOne(0));
        }
        Assert.Equal(unchecked((int)0x80070005), TD_Util.GetHresult(new COMException("", unchecked((int)0x80070005))));
        // A null exception yields -1.
        Assert.Equal(-1, TD_Util.GetHresult(null));
    }

    [Fact]
    public void ParseCommandLine_SplitsAtTheFirstEquals()
    {
        // Only two entries result from three arguments. "mode=a=b" splits at its first '=', and
        // "Flag", which has no '=', maps to an empty string.
        Dictionary<string, string> dic = TD_Util.ParseCommandLine(new[] { "TDSimChk.exe", "mode=a=b", "Flag" });
        Assert.Equal(2, dic.Count);
        Assert.Equal("a=b", dic["MODE"]);
        Assert.Equal("", dic["Flag"]);
        // With false as the second argument, keys that differ only by case throw
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => TD_Util.ParseCommandLine(new[] { "a=1", "A=2" }, false));
    }

    [Fact]
    public void GetUnixTime_CountsWholeSecondsFromTheEpochInUtc()
    {
        // Seconds are truncated: 1.9 s past the epoch gives 1.
        Assert.Equal(1, TD_Util.GetUnixTime(new DateTimeOffset(1970, 1, 1, 0, 0, 1, 900, TimeSpan.Zero)));
        // 09:00 at +09:00 is 00:00 UTC, which gives 0.
        Assert.Equal(0, TD_Util.GetUnixTime(new DateTimeOffset(1970, 1, 1, 9, 0, 0, TimeSpan.FromHours(9))));
        // 2000-01-01 is 10957 days after the epoch, and 10957 × 86400 = 946684800.
        Assert.Equal(946684800, TD_Util.GetUnixTime(new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero)));
    }
}
