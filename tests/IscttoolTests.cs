/*
 * Runs iscttool.exe under mono, each test in a fresh folder whose iSCTAgent.state carries the
 * agent's state from one run to the next. Tests check exit codes and printed text: 0 success, 1
 * usage, 2 a bad option or setting, 3 no agent file, 4 an agent too old, 6 no agent wake.
 */
using System.IO;
using Xunit;

public class IscttoolTests
{
    private const string AGENT = @"C:\Program Files\Intel\Intel(R) Smart Connect Technology Agent\iSCTAgent.exe";

    /// <summary>
    /// A folder holding the stand-in agent (file version 4.0), as the start command lays it.
    /// </summary>
    private static string AgentDir()
    {
        string strDir = Helpers.NewDir();
        File.Copy(Path.Combine(Helpers.Bin, "iSCT.dll"), Path.Combine(strDir, AGENT));
        return strDir;
    }

    private static int Run(string strDir, string strArgs, out string strOut)
    {
        return Helpers.Run("iscttool.exe", strArgs, strDir, out strOut);
    }

    /// <summary>
    /// Writes a single line; isctConnect sets every other state key to 0 before reading the file,
    /// so only LastWakeReason changes.
    /// </summary>
    private static void LastWake(string strDir, int nReason)
    {
        File.WriteAllText(Path.Combine(strDir, "iSCTAgent.state"), "LastWakeReason=" + nReason);
    }

    [Fact]
    public void NoArgument_PrintsTheUsage()
    {
        string strOut;
        Assert.Equal(1, Run(AgentDir(), "", out strOut));
        Assert.Contains("Usage:", strOut);
    }

    [Fact]
    public void CheckIsct_FindsTheAgent()
    {
        string strOut;
        Assert.Equal(0, Run(AgentDir(), "-checkisct -disp", out strOut));
        Assert.Contains("Correct version", strOut);
    }

    [Fact]
    public void MissingAgent_Exits3_OlderAgent_Exits4()
    {
        string strOut;
        string strDir = Helpers.NewDir();
        // With nothing copied to AGENT, -checkisct finds no agent and exits 3.
        Assert.Equal(3, Run(strDir, "-checkisct", out strOut));

        // This test assembly carries file version 1.0.
        File.Copy(Path.Combine(Helpers.Bin, "Tests.dll"), Path.Combine(strDir, AGENT));
        Assert.Equal(4, Run(strDir, "-checkisct", out strOut));
    }

    [Fact]
    public void StartIsct_EnablesTheAgentWithTheConfiguredDuration()
    {
        string strOut;
        string strDir = AgentDir();
        // -startisct enables the agent and sets the daytime duration, which -getsettings then
        // reads back from the same state file.
        Assert.Equal(0, Run(strDir, "-startisct -disp", out strOut));
        Assert.Equal(0, Run(strDir, "-getsettings", out strOut));
        Assert.Contains("ISCT Service : Active", strOut);
        Assert.Contains("Daytime Sleep Duration : 900", strOut);
    }

    [Fact]
    public void StartIsct_OutOfRangeDuration_Exits2()
    {
        string strOut;
        string strDir = AgentDir();
        // iscttool and iSCT.dll are copied so that the iscttool.exe.config written beside this
        // copy, with a duration of 10, is the configuration it reads; 10 is refused with exit 2.
        File.Copy(Path.Combine(Helpers.Bin, "iscttool.exe"), Path.Combine(strDir, "iscttool.exe"));
        File.Copy(Path.Combine(Helpers.Bin, "iSCT.dll"), Path.Combine(strDir, "iSCT.dll"));
        File.WriteAllText(Path.Combine(strDir, "iscttool.exe.config"),
            "<configuration><appSettings><add key=\"DaytimeSleepDuration\" value=\"10\" /></appSettings></configuration>");
        Assert.Equal(2, Helpers.Run(Path.Combine(strDir, "iscttool.exe"), "-startisct", strDir, out strOut));
    }

    [Fact]
    public void StopIsct_DisablesTheAgent()
    {
        string strOut;
        string strDir = AgentDir();
        Run(strDir, "-startisct", out strOut);
        Assert.Equal(0, Run(strDir, "-stopisct", out strOut));
        Run(strDir, "-getsettings", out strOut);
        Assert.Contains("ISCT Service : Inactive", strOut);
    }

    [Fact]
    public void Checks0isct_TellsAnAgentWake()
    {
        string strOut;
        string strDir = AgentDir();
        // A fresh state has LastWakeReason 0, not an agent wake: 6. Reason 4 lies in the agent's
        // range 1 to 4: 0. Reason 5 lies outside it: 6.
        Assert.Equal(6, Run(strDir, "-checks0isct", out strOut));
        LastWake(strDir, 4);
        Assert.Equal(0, Run(strDir, "-checks0isct", out strOut));
        LastWake(strDir, 5);
        Assert.Equal(6, Run(strDir, "-checks0isct", out strOut));
    }

    [Fact]
    public void SyncStart_HoldsSleepOnlyAfterAnAgentWake()
    {
        string strOut;
        string strDir = AgentDir();
        // Before any agent wake the hold is refused with 6; reason 2 is an agent wake, so the
        // second run holds sleep.
        Assert.Equal(6, Run(strDir, "-syncstart -disp", out strOut));
        LastWake(strDir, 2);
        Assert.Equal(0, Run(strDir, "-syncstart -disp", out strOut));
        Assert.Contains("OK. Sleep is on hold.", strOut);
    }

    [Fact]
    public void SyncEnd_ReleasesTheHold()
    {
        string strOut;
        // -syncend succeeds with no earlier -syncstart.
        Assert.Equal(0, Run(AgentDir(), "-syncend -disp", out strOut));
        Assert.Contains("go to sleep soon", strOut);
    }

    [Fact]
    public void UnknownOption_Exits2()
    {
        string strOut;
        Assert.Equal(2, Run(AgentDir(), "-nosuch -disp", out strOut));
    }
}
