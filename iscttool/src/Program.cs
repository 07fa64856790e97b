/*
 * Command-line tool that checks for an installed agent executable and then runs one command
 * through AgentConnect, reporting the outcome mainly through the process exit code. Main reads the
 * -disp switch first, refuses an empty argument list, and requires the agent file to exist with a
 * file major version of at least 4. It then tests the command switches in a fixed order, and only
 * the first one matched runs. Every command that talks to the agent calls isctConnect first, and a
 * nonzero result from any checked agent call ends with EXIT_OPERATION_FAILED. Most messages print
 * only with -disp, but usage text and getsettings output always print.
 */
using iSCT;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace iscttool
{
    class Program
    {
        /// <summary>
        /// Switch names matched by hasOption. A switch can appear anywhere in an argument, so these
        /// names must not contain one another; for example "checks0isct" does not contain
        /// "checkisct", so the two never collide.
        /// </summary>
        private const string COMMAND_CHECKISCT = "checkisct";
        private const string COMMAND_SYNCSTART = "syncstart";
        private const string COMMAND_SYNCEND = "syncend";
        private const string COMMAND_STARTISCT = "startisct";
        private const string COMMAND_STOPISCT = "stopisct";
        private const string COMMAND_GETSETTINGS = "getsettings";
        private const string COMMAND_CHECKS0ISCT = "checks0isct";
        private const string COMMAND_DISPLAY = "disp";

        /// <summary>
        /// The numeric values are what callers see as the exit code, and every return in Main
        /// yields exactly one of them.
        /// </summary>
        private enum exitCodes : int
        {
            EXIT_SUCCESS = 0,
            EXIT_NOARGUMENT = 1,
            EXIT_INVALID_PARAMETER = 2,
            EXIT_NO_ISCT = 3,
            EXIT_ISCT_VERSION_ERROR = 4,
            EXIT_OPERATION_FAILED = 5,
            EXIT_NOT_ISCT_WAKE = 6

        }

        public static int Main(string[] args)
        {
            // The first element of GetCommandLineArgs is the program path, so skipping it leaves
            // the same switches that arrive in args.
            IEnumerable<string> opts = Environment.GetCommandLineArgs().Skip(1);

            // Case-insensitive regex search that needs "/" or "-" followed by the name, with no
            // anchors; "/CheckISCT" matches checkisct, and so would "-checkisctX" or
            // "foo-checkisct".
            Func<string, string, bool> hasOption = (input, optionName) => Regex.IsMatch(input, "(/|-)" + optionName, RegexOptions.IgnoreCase);

            Func<string, bool> checkisct = input => hasOption(input, COMMAND_CHECKISCT);
            Func<string, bool> checks0isct = input => hasOption(input, COMMAND_CHECKS0ISCT);
            Func<string, bool> startisct = input => hasOption(input, COMMAND_STARTISCT);
            Func<string, bool> syncstart = input => hasOption(input, COMMAND_SYNCSTART);
            Func<string, bool> syncend = input => hasOption(input, COMMAND_SYNCEND);
            Func<string, bool> stopisct = input => hasOption(input, COMMAND_STOPISCT);
            Func<string, bool> getsettings = input => hasOption(input, COMMAND_GETSETTINGS);
            Func<string, bool> disp = input => hasOption(input, COMMAND_DISPLAY);

            // Set before every other check so that all later messages obey it; "-disp" alone
            // passes the install checks, matches no command and ends with EXIT_INVALID_PARAMETER.
            bool dispOut = false;
            if (opts.Any(disp))
            {
                dispOut = true;
            }

            // Usage and this message print whether or not -disp was given.
            if (args.Length == 0)
            {
                showUsage();
                Console.WriteLine("No Argument.");
                return (int)exitCodes.EXIT_NOARGUMENT;
            }
            // Fixed install location; when the file is missing every command, -checkisct included,
            // ends here with EXIT_NO_ISCT.
            string isctPath = @"C:\Program Files\Intel\Intel(R) Smart Connect Technology Agent\iSCTAgent.exe";
            // Check module install or not
            if (!File.Exists(isctPath))
            {
                if (dispOut)
                {
                    Console.WriteLine("ISCT Module is not installed.");
                }

                return (int)exitCodes.EXIT_NO_ISCT;
            }

            FileVersionInfo vInfo = FileVersionInfo.GetVersionInfo(isctPath);

            // Only the major part of the file version counts: 3.9 fails with
            // EXIT_ISCT_VERSION_ERROR, while 4.0 or 5.1 continue.
            int curVer = vInfo.FileMajorPart;
            if (curVer < 4)
            {
                if (dispOut)
                {
                    Console.WriteLine("Older version of ISCT Module is installed. This tool requires ISCT 4.0 or above.");
                }

                return (int)exitCodes.EXIT_ISCT_VERSION_ERROR;
            }

            // The else-if chain fixes priority when several switches are given; "-stopisct
            // -startisct" runs only startisct because it is tested first.
            if (opts.Any(checkisct))
            {
                if (dispOut)
                {
                    Console.WriteLine("Correct version of ISCT module is installed.");
                }

                return (int)exitCodes.EXIT_SUCCESS;
            }
            else if (opts.Any(startisct))
            {
                // Start iSCT service
                uint defBatteryOnlyValue;
                // The configured value is in minutes and must be between 15 and 60 inclusive.
                // Anything outside that range, missing or not a number is refused before the
                // agent is contacted.
                if (uint.TryParse(ConfigurationManager.AppSettings["DaytimeSleepDuration"], out defBatteryOnlyValue)
                    && (15 <= defBatteryOnlyValue) && (defBatteryOnlyValue <= 60))
                {
                }
                else
                {
                    // Reached for a missing, non-numeric or out-of-range setting, before any agent
                    // call, so nothing on the agent changes.
                    if (dispOut)
                    {
                        Console.WriteLine("Invalid parameter is set in XML file");
                    }
                    return (int)exitCodes.EXIT_INVALID_PARAMETER;
                }

                // Connection must succeed before any other AgentConnect call in this branch.
                if (AgentConnect.isctConnect() != 0)
                {
                    if (dispOut)
                    {
                        Console.WriteLine("Operation Failed");
                    }
                    return (int)exitCodes.EXIT_OPERATION_FAILED;
                }

                // A state of 0 means disabled, so isctEnable is called only then; running
                // startisct again on an enabled agent skips this call.
                if (AgentConnect.isctGetEnableState() == 0)
                {
                    if (AgentConnect.isctEnable() != 0)
                    {
                        if (dispOut)
                        {
                            Console.WriteLine("Operation Failed");
                        }
                        return (int)exitCodes.EXIT_OPERATION_FAILED;
                    }
                }

                // The setting is in minutes and the agent receives seconds: 15 becomes 900 and 60
                // becomes 3600, which fits easily in uint.
                if (AgentConnect.isctSetDaytimeSleepDuration(defBatteryOnlyValue * 60) != 0)
                {
                    if (dispOut)
                    {
                        Console.WriteLine("Operation Failed");
                    }
                    return (int)exitCodes.EXIT_OPERATION_FAILED;
                }
                // Dawn and dusk minutes are both reset to 0 on every start, after the sleep
                // duration has been set; a failure here leaves the earlier settings already
                // applied.
                if (AgentConnect.isctSetDawnMinutes(0) != 0)
                {
                    if (dispOut)
                    {
                        Console.WriteLine("Operation Failed");
                    }
                    return (int)exitCodes.EXIT_OPERATION_FAILED;
                }

                if (AgentConnect.isctSetDuskMinutes(0) != 0)
                {
                    if (dispOut)
                    {
                        Console.WriteLine("Operation Failed");
                    }
                    return (int)exitCodes.EXIT_OPERATION_FAILED;
                }

                if (dispOut)
                {
                    Console.WriteLine("OK. iSCT Service is started. Sleep Dulation is set to 15min.");
                }
                return (int)exitCodes.EXIT_SUCCESS;
            }
            else if (opts.Any(syncstart))
            {
                if (AgentConnect.isctConnect() != 0)
                {
                    if (dispOut)
                    {
                        Console.WriteLine("Operation Failed");
                    }
                    return (int)exitCodes.EXIT_OPERATION_FAILED;
                }

                // The last cycle record is filled by isctGetLastCycle and its WakeReason must lie
                // in 1 to 4 inclusive; 0 or 5 gives EXIT_NOT_ISCT_WAKE and the sync-start message
                // is not sent.
                ISCT_CYCLE_DATA_CLR isctData = new ISCT_CYCLE_DATA_CLR();
                if (AgentConnect.isctGetLastCycle(isctData) != 0)
                {
                    if (dispOut)
                    {
                        Console.WriteLine("Operation Failed");
                    }
                    return (int)exitCodes.EXIT_OPERATION_FAILED;
                }
                else if ((1 > isctData.WakeReason) || (4 < isctData.WakeReason))
                {
                    if (dispOut)
                    {
                        Console.WriteLine("It's not ISCT wake");
                    }
                    return (int)exitCodes.EXIT_NOT_ISCT_WAKE;
                }

                // inform sync start message to ISCT service so that ISCT agent not to sleep
                if (AgentConnect.isvAppSyncStart() != 0)
                {
                    if (dispOut)
                    {
                        Console.WriteLine("Operation Failed");
                    }
                    return (int)exitCodes.EXIT_OPERATION_FAILED;
                }
                if (dispOut)
                {
                    Console.WriteLine("OK. Sleep is on hold.");
                }
                return (int)exitCodes.EXIT_SUCCESS;
            }
            else if (opts.Any(syncend))
            {
                // Unlike syncstart, this branch does not read the last cycle, so the done message
                // is sent whatever the wake reason.
                if (AgentConnect.isctConnect() != 0)
                {
                    if (dispOut)
                    {
                        Console.WriteLine("Operation Failed");
                    }
                    return (int)exitCodes.EXIT_OPERATION_FAILED;
                }
                // inform sync end message to ISCT service so that system will go to sleep soon
                if (AgentConnect.isvAppSyncDone() != 0)
                {
                    if (dispOut)
                    {
                        Console.WriteLine("Operation Failed");
                    }
                    return (int)exitCodes.EXIT_OPERATION_FAILED;
                }
                if (dispOut)
                {
                    Console.WriteLine("OK. Sysytem will go to sleep soon.");
                }
                return (int)exitCodes.EXIT_SUCCESS;
            }
            else if (opts.Any(stopisct))
            {
                if (AgentConnect.isctConnect() != 0)
                {
                    if (dispOut)
                    {
                        Console.WriteLine("Operation Failed");
                    }
                    return (int)exitCodes.EXIT_OPERATION_FAILED;
                }

                // Disable is called only when the state is nonzero; if the agent is already
                // disabled the command succeeds without changing anything, and the stored
                // durations and minutes are left as they are.
                if (AgentConnect.isctGetEnableState() != 0)
                {
                    if (AgentConnect.isctDisable() != 0)
                    {
                        if (dispOut)
                        {
                            Console.WriteLine("Operation Failed");
                        }
                        return (int)exitCodes.EXIT_OPERATION_FAILED;
                    }
                }

                if (dispOut)
                {
                    Console.WriteLine("OK. iSCT Service is stopped. Other parameters are still remain the value.");
                }
                return (int)exitCodes.EXIT_SUCCESS;
            }
            else if (opts.Any(getsettings))
            {
                if (AgentConnect.isctConnect() != 0)
                {
                    if (dispOut)
                    {
                        Console.WriteLine("Operation Failed");
                    }
                    return (int)exitCodes.EXIT_OPERATION_FAILED;
                }

                // Version Information
                String strVer = vInfo.FileVersion;
                // The version text comes from the FileVersionInfo read during the version check,
                // so it describes the agent executable, not this tool.
                Console.WriteLine("ISCT Module Version : {0}", strVer);

                // ISCT service status
                uint serviceState = AgentConnect.isctGetEnableState();
                // Any nonzero state is shown as Active and only 0 as Inactive.
                Console.WriteLine("ISCT Service : {0}", (serviceState == 0) ? "Inactive" : "Active");

                // daytime sleep duration
                uint day_time = AgentConnect.isctGetDaytimeSleepDuration();
                // The getter results are printed exactly as the agent returns them, with no
                // conversion back to minutes and no error check on the values.
                Console.WriteLine("Daytime Sleep Duration : {0}", day_time);

                // nighttime sleep duration
                uint night_time = AgentConnect.isctGetNighttimeSleepDuration();
                Console.WriteLine("Nighttime Sleep Duration : {0}", night_time);

                // Dawn Minute
                uint dawnMinutes = AgentConnect.isctGetDawnMinutes();
                Console.WriteLine("Dawn Minutes : {0}", dawnMinutes);

                // Dusk Minute
                uint duskMinutes = AgentConnect.isctGetDuskMinutes();
                Console.WriteLine("Dusk Minutes : {0}", duskMinutes);
                // This branch prints its report without regard to -disp, and it returns success
                // once the connection works.
                return (int)exitCodes.EXIT_SUCCESS;
            }
            else if (opts.Any(checks0isct))
            {
                // A connection failure here returns EXIT_OPERATION_FAILED without printing
                // anything, even with -disp.
                if (AgentConnect.isctConnect() != 0)
                {
                    return (int)exitCodes.EXIT_OPERATION_FAILED;
                }

                // Same 1 to 4 WakeReason test as syncstart, but this branch only reports the
                // result and sends nothing to the agent.
                ISCT_CYCLE_DATA_CLR isctData = new ISCT_CYCLE_DATA_CLR();
                if (AgentConnect.isctGetLastCycle(isctData) != 0)
                {
                    if (dispOut)
                    {
                        Console.WriteLine("Operation Failed");
                    }
                    return (int)exitCodes.EXIT_OPERATION_FAILED;
                }
                else if ((1 > isctData.WakeReason) || (4 < isctData.WakeReason))
                {
                    if (dispOut)
                    {
                        Console.WriteLine("It's not ISCT wake");
                    }
                    return (int)exitCodes.EXIT_NOT_ISCT_WAKE;
                }

                if (dispOut)
                {
                    Console.WriteLine("It's ISCT wake");
                }
                return (int)exitCodes.EXIT_SUCCESS;
            }
            // Reached when arguments exist but none matches a command switch, such as unknown text
            // or -disp on its own.
            if (dispOut)
            {
                Console.WriteLine("Invalid Parameter");
            }
            return (int)exitCodes.EXIT_INVALID_PARAMETER;

        }

        /// <summary>
        /// Event handler that, when the network becomes available, connects and prints the last and
        /// previous cycle records; the return codes of the agent calls are not checked here, so on
        /// failure the records keep whatever values they were created with.
        /// </summary>
        private static void networkstatuschanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (e.IsAvailable == true)
            {
                AgentConnect.isctConnect();

                ISCT_CYCLE_DATA_CLR isctLast = new ISCT_CYCLE_DATA_CLR();
                ISCT_CYCLE_DATA_CLR isctPrevious = new ISCT_CYCLE_DATA_CLR();

                AgentConnect.isctGetLastCycle(isctLast);
                AgentConnect.isctGetPreviousCycle(isctPrevious);

                // The DateTime built here has unspecified kind, which ToLocalTime treats as UTC,
                // so a WakeTimeStamp of 3600 becomes one hour after the Unix epoch in UTC and is
                // then shifted to the local time zone.
                DateTime time = new DateTime(1970, 1, 1);
                DateTime localDateTime, localDateTime2;

                localDateTime = time.AddSeconds(isctLast.WakeTimeStamp).ToLocalTime();
                localDateTime2 = time.AddSeconds(isctPrevious.WakeTimeStamp).ToLocalTime();

                Console.WriteLine("Last Cycle" + isctLast.WakeReason + " " + localDateTime);
                Console.WriteLine("Previous Cycle " + isctPrevious.WakeReason + " " + localDateTime2);

                int wakeReason = isctLast.WakeReason;
                // The cast does not validate the value; any int is passed on to
                // isctGetNameStringOfWakeReason as the enum type.
                ISCT_WAKEUP_REASON wakeReasonType = (ISCT_WAKEUP_REASON)wakeReason;

                string wakeReasonName = AgentConnect.isctGetNameStringOfWakeReason(wakeReasonType);
                Console.WriteLine("NameStringOfWakeReason : " + wakeReasonName);
            }
        }

        /// <summary>
        /// Prints this tool's version, followed by the option list.
        /// </summary>
        private static void showUsage()
        {
            // The version comes from this tool's own assembly name, not from the agent executable
            // checked in Main.
            Assembly assembly = Assembly.GetExecutingAssembly();
            Version version = assembly.GetName().Version;
            Console.WriteLine("iscttool Version {0}", version);
            Console.WriteLine("                         (c)2013 Contoso Ltd.");
            Console.WriteLine();

            Console.WriteLine("Usage:");
            Console.WriteLine("    iscttool.exe <opt>");
            Console.WriteLine();

            Console.WriteLine("Where <opt> is :");
            Console.WriteLine("    -disp        : display result message on console");
            Console.WriteLine();

            Console.WriteLine("    -checkisct   : check if iSCT module is installed or not");
            Console.WriteLine("    -checks0isct   : check if current power state is S0isct or not");
            Console.WriteLine("    -startisct   : start iSCT service and set interval to 15min");
            Console.WriteLine("       NOTE: 15min is default value which is written in iscttool.exe.config file.");
            Console.WriteLine("    -syncstart   : send WAIT message to iSCT service not to sleep");
            Console.WriteLine("    -syncend     : send SLEEP message to iSCT service as data synclonization is finished");
            Console.WriteLine("       NOTE: These commands only affects when system is in S0isct state");
            Console.WriteLine("    -stopisct    : stop iSCT service");

            Console.WriteLine("    -getsesstings: display current ISCT settings on console");
            Console.WriteLine();
        }
    }

}
