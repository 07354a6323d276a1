/*
 * Runs the add-on installer from the console. It reads two flags and, unless
 * "--ignorependingreboot" is given, asks the user to confirm, refuses to go on while a reboot is
 * pending, and waits until blocking programs are closed. It then kills any no-GUI processes. It
 * probes the registry through Helpers for each known product, builds a list of entries, and runs
 * Helpers.InstallPatch for each entry, or once per instance for the two multi-instance kinds. A
 * failed patch sets exit code 1, and a reboot pending after patching is offered to the user. One
 * Logger is shared by all these calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace VirtualValidationAddOnInstaller
{
    class Program
    {
        /// <summary>
        /// Entry point for Add-On for torneTec Release 7.4
        /// </summary>
        /// <param name="args"></param>
        static void Main(string[] args)
        {
            // Set when any InstallPatch result is neither 0 nor int.MaxValue; it decides the final
            // message and the exit code of 1.
            bool InstallErrorOccured = false;
            // Besides the reboot checks, this flag also skips the confirmation prompt, the
            // running-program check and the final key press. That makes the run fully unattended:
            // it goes straight to detection and patching.
            bool IgnorePendingReboot = false;
            // The child setups get "--verbose" only when "--verbose" is given.
            bool Verbose = false;

            Helpers.SetConsoleTitle("torneTec Virtual Validation Add-On for torneTec Release 7.4");
            Console.Out.WriteLine("torneTec Virtual Validation Add-On for torneTec Release 7.4");

            // The log folder is named by this fixed GUID, not by any product being patched.
            // Passing this one Logger to every helper keeps a whole run in one file.
            Logger torneTecInstallerLog = new Logger("BFC6C040-9EB1-4153-9FA6-B60DC872AFF9");

            // Each argument must equal a flag as a whole, ignoring case. Unknown arguments are
            // ignored, and order or repetition makes no difference.
            foreach (string arg in args)
            {
                if (arg.Equals("--ignorependingreboot", StringComparison.OrdinalIgnoreCase))
                {
                    IgnorePendingReboot = true;
                }

                if (arg.Equals("--verbose", StringComparison.OrdinalIgnoreCase))
                {
                    Verbose = true;
                }
            }

            if (!IgnorePendingReboot)
            {
                Console.Out.WriteLine("");        
                Console.Out.WriteLine("Do you want to install this add-on?");
                Console.Out.WriteLine("(Y)es or (N)o");

                bool UserHasChosen = false;
                while (!UserHasChosen)
                {
                    // Keys typed before the prompt appeared are thrown away, so an earlier stray
                    // key press cannot answer it.
                    while (Console.KeyAvailable)
                    {
                        Console.ReadKey(true);
                    }

                    // ReadKey with true does not echo. The key is echoed only when it is a valid
                    // answer; any other key is ignored and the loop waits again.
                    ConsoleKeyInfo key = Console.ReadKey(true);

                    if (key.KeyChar.Equals('N') || key.KeyChar.Equals('n'))
                    {
                        Console.Out.WriteLine(key.KeyChar);
                        Console.Out.WriteLine("Setup canceled.");
                        torneTecInstallerLog.WriteLog("User cancelled Setup.");
                        // Exit ends the process at once with code 0, so a cancelled run returns
                        // the same exit code as a successful one.
                        Environment.Exit(0);
                    }
                    if (key.KeyChar.Equals('Y') || key.KeyChar.Equals('y'))
                    {
                        Console.Out.WriteLine(key.KeyChar);
                        UserHasChosen = true;
                    }

                    // Keys pressed together with the answer are dropped so they cannot leak into
                    // the next prompt.
                    while (Console.KeyAvailable)
                    {
                        Console.ReadKey(true);
                    }
                }

                // Check for pending reboot
                if (Helpers.PendingRebootCheck(torneTecInstallerLog))
                {
                    Console.Out.WriteLine("");
                    Console.Out.WriteLine("A reboot is pending. To continue you must first reboot your PC.");
                    Console.Out.WriteLine("");
                    Console.Out.WriteLine("Press any key to exit.");
                    // This check runs only after the user has agreed to install. The program then
                    // waits for a key and exits with code 0 without patching anything.
                    torneTecInstallerLog.WriteLog("A reboot is pending. To continue you must first reboot your PC.");
                    while (Console.KeyAvailable)
                    { 
                        Console.ReadKey(true);
                    }
                    Console.ReadKey(true);
                    Environment.Exit(0);
                }

                // Check for running programs
                IList<String> tmpRunningNoGuiPrograms = new List<String>();
                IList<String> tmpRunningPrograms = new List<String>();
                // The check repeats until no GUI program blocks setup. When CheckRunningPrograms
                // returns false the prompt is skipped, and the loop condition looks at the list as
                // that call returned it.
                do
                {
                    Console.Out.WriteLine("");
                    Console.Out.WriteLine("Check Running Programs");
                    Console.Out.WriteLine("");

                    torneTecInstallerLog.WriteLog("Check Running Programs");

                    tmpRunningNoGuiPrograms.Clear();
                    tmpRunningPrograms.Clear();
                    // Both lists come back through out parameters on every pass. The no-GUI list
                    // from the last pass is the one killed after the loop.
                    if (RunningPrograms.CheckRunningPrograms(out tmpRunningPrograms, out tmpRunningNoGuiPrograms, torneTecInstallerLog))
                    {
                        if ((tmpRunningPrograms != null) && (tmpRunningPrograms.Count > 0))
                        {
                            Console.Out.WriteLine("Close the following programs first:");
                            foreach (String tempProgram in tmpRunningPrograms)
                            {
                                torneTecInstallerLog.WriteLog("Close the following programs first: " + tempProgram);
                                Console.Out.WriteLine(tempProgram);
                            }
                            Console.Out.WriteLine("");
                            Console.Out.WriteLine("(R)etry or (C)ancel");

                            UserHasChosen = false;
                            while (!UserHasChosen)
                            {
                                while (Console.KeyAvailable)
                                {              
                                    Console.ReadKey(true);
                                }

                                ConsoleKeyInfo key = Console.ReadKey(true);

                                if (key.KeyChar.Equals('C') || key.KeyChar.Equals('c'))
                                {
                                    Console.Out.WriteLine(key.KeyChar);
                                    Console.Out.WriteLine("Setup canceled.");
                                    torneTecInstallerLog.WriteLog("User cancelled Setup.");
                                    Environment.Exit(0);
                                }
                                if (key.KeyChar.Equals('R') || key.KeyChar.Equals('r'))
                                {
                                    Console.Out.WriteLine(key.KeyChar);
                                    UserHasChosen = true;
                                }

                                while (Console.KeyAvailable)
                                {
                                    Console.ReadKey(true);
                                }
                            }

                            Console.Out.WriteLine("");
                            // The four-second pause gives programs the user has just closed time
                            // to exit before they are checked again.
                            Thread.Sleep(4000);
                        }
                    }
                } while ((tmpRunningPrograms != null) && (tmpRunningPrograms.Count > 0));

                // Terminate Nogui systems
                if ((tmpRunningNoGuiPrograms != null) && (tmpRunningNoGuiPrograms.Count > 0))
                {
                    // Joins the names into one log line; each name is followed by ", ", e.g. two
                    // names give "a, b, ".
                    string tmpNoGuiProgramString = "Terminate the following NoGui processes: ";

                    foreach (String tempProgram in tmpRunningNoGuiPrograms)
                    {
                        tmpNoGuiProgramString = tmpNoGuiProgramString + tempProgram + ", ";
                    }
                    torneTecInstallerLog.WriteLog(tmpNoGuiProgramString);

                    // These processes are ended without asking. This happens only once no GUI
                    // program remains open.
                    RunningPrograms.KillProceses(tmpRunningNoGuiPrograms, torneTecInstallerLog);
                }

                Console.Out.WriteLine("OK");
                torneTecInstallerLog.WriteLog("Checking running processes finished.");
            }

            // Check for supported setups
            ArrayList supportedSetups = new ArrayList();

            // Each single-GUID probe returns its GUID or an empty string. CheckForRCPHIL also
            // returns empty when the TORNETEC_ROOT environment variable is unset or no instance's
            // InstallationRoot matches it. The two CheckForTargetLink calls return null when no
            // instance is found.
            string automationDeskGUID = Helpers.CheckForAutomationDesk();
            string controlDeskGUID = Helpers.CheckForControlDesk();
            string pythonExtensionsGUID = Helpers.CheckForPythonExtensions();
            string hilApiGUID = Helpers.CheckForHILAPI();
            string rcpHilGUID = Helpers.CheckForRCPHIL(torneTecInstallerLog);
            string systemDeskGUID_32 = Helpers.CheckForSystemDesk32();
            string rttGUID = Helpers.CheckForRealTimeTesting();
            string veosGUID = Helpers.CheckForVEOS();
            string[] targetLink86GUID = Helpers.CheckForTargetLink(torneTecInstallerLog, false);
            string[] targetLink64GUID = Helpers.CheckForTargetLink(torneTecInstallerLog, true);

            if (!String.IsNullOrEmpty(automationDeskGUID))
            {
                // Every entry is a three-string array: display text, then the name of the folder
                // next to the executable that InstallPatch searches for setups, then the setup
                // GUID passed to them. The order of these adds sets both the listing order and the
                // install order.
                supportedSetups.Add(new string[] { "torneTec AutomationDesk 3.6", "AutomationDesk", automationDeskGUID});
            }
            if (!String.IsNullOrEmpty(controlDeskGUID))
            {
                supportedSetups.Add(new string[] { "torneTec ControlDesk 4.3", "ControlDesk", controlDeskGUID });               
            }
            if (!String.IsNullOrEmpty(hilApiGUID))
            {
                supportedSetups.Add(new string[] { "torneTec HIL API .NET 1.3", "HILAPI.NET", hilApiGUID });
            }
            if (!String.IsNullOrEmpty(pythonExtensionsGUID))
            {
                supportedSetups.Add(new string[] { "torneTec Python Extensions 1.3", "torneTec Python Extensions", pythonExtensionsGUID });
            }
            if (!String.IsNullOrEmpty(rcpHilGUID))
            {
                supportedSetups.Add(new string[] { "torneTec RCP & HIL 7.4", "RCP_HIL", rcpHilGUID });
            }
            if (!String.IsNullOrEmpty(rttGUID))
            {
                // The folder name "RTT" sends InstallPatch to InstallRTT. That branch runs the
                // matching executables with "/sr" and does not use the GUID.
                supportedSetups.Add(new string[] { "torneTec Real-Time Testing 2.0", "RTT", rttGUID });
            }
            if (!String.IsNullOrEmpty(systemDeskGUID_32))
            {
                supportedSetups.Add(new string[] { "torneTec SystemDesk 3.2", "SystemDesk", systemDeskGUID_32 });
            }
            // However many instances were found, only one entry is added. Its GUID slot is empty
            // because the patch loop takes the GUIDs straight from the array. For example, three
            // instances give "(3 instances)" in the display text.
            if ((targetLink86GUID != null) && (targetLink86GUID.Length > 0))
            {
                if (targetLink86GUID.Length > 1)
                {
                    supportedSetups.Add(new string[] { "torneTec TargetLink x86 3.4 (" + targetLink86GUID.Length + " instances)", "TargetLinkx86", "" });
                }
                else
                {
                    supportedSetups.Add(new string[] { "torneTec TargetLink x86 3.4", "TargetLinkx86", "" });
                }
            }
            if ((targetLink64GUID != null) && (targetLink64GUID.Length > 0))
            {
                if (targetLink64GUID.Length > 1)
                {
                    supportedSetups.Add(new string[] { "torneTec TargetLink x64 3.4 (" + targetLink64GUID.Length + " instances)", "TargetLinkx64", "" });
                }
                else
                {
                    supportedSetups.Add(new string[] { "torneTec TargetLink x64 3.4", "TargetLinkx64", "" });
                }
            }
            if (!String.IsNullOrEmpty(veosGUID))
            {
                supportedSetups.Add(new string[] { "torneTec VEOS 3.0", "VEOS", veosGUID });    
            }  
        
            Console.Out.WriteLine("");

            // With nothing detected, Main returns with exit code 0 and skips the patch and reboot
            // steps.
            if (supportedSetups.Count == 0)
            {
                Console.Out.WriteLine("No supported installations found.");
                torneTecInstallerLog.WriteLog("No supported installations found.");
                return;
            }
            else
            {
                Console.Out.WriteLine("Supported installations found:");
                torneTecInstallerLog.WriteLog("Supported installations found:");
                foreach (string[] setup in supportedSetups)
                {
                    Console.Out.WriteLine(setup[0]);
                    torneTecInstallerLog.WriteLog(setup[0]);
                }
            }

            Console.Out.WriteLine("");
            Console.Out.WriteLine("");

            // Install patches
            Console.Out.WriteLine("Installing patches:");

            // InstallPatch returns 0 for success and int.MaxValue when the folder is missing or
            // holds no matching setup. Any other value is the sum of exit codes, with each setup
            // that throws counting 1. For example, setups exiting with 0 and 3 give 3, which is
            // reported as not OK.
            foreach (string[] setup in supportedSetups)
            {
                int RC = 0;

                // Special care for TargetLink
                if (setup[0].StartsWith("torneTec TargetLink x86", StringComparison.OrdinalIgnoreCase))
                {
                    int Count = 1;
                    // Instances are numbered from 1 in the order the probe found them. The same
                    // folder's setups run once per instance, each time with that instance's GUID.
                    foreach (String guid in targetLink86GUID)
                    {
                        Console.Out.Write("Installing torneTec TargetLink x86 patches for instance " + Count + ": ");
                        torneTecInstallerLog.WriteLog("Installing torneTec TargetLink x86 patches for instance " + Count + ": ");

                        // RC is overwritten for each instance, so a failure is kept only through
                        // InstallErrorOccured.
                        RC = Helpers.InstallPatch(setup[1], guid, torneTecInstallerLog, Verbose);

                        if (RC == 0)
                        {
                            Console.Out.WriteLine(" OK");
                            torneTecInstallerLog.WriteLog("OK");
                        }
                        else if (RC == int.MaxValue)
                        {
                            Console.Out.WriteLine(" nothing to install");
                            torneTecInstallerLog.WriteLog("nothing to install");
                        }
                        else
                        {
                            InstallErrorOccured = true;

                            Console.Out.WriteLine(" not OK");
                            torneTecInstallerLog.WriteLog("not OK");
                        }
                        Count++;
                    }
                }
                else if (setup[0].StartsWith("torneTec TargetLink x64", StringComparison.OrdinalIgnoreCase))
                {
                    int Count = 1;
                    foreach (String guid in targetLink64GUID)
                    {
                        Console.Out.Write("Installing torneTec TargetLink x64 patches for instance " + Count + ": ");
                        torneTecInstallerLog.WriteLog("Installing torneTec TargetLink x64 patches for instance " + Count + ": ");

                        RC = Helpers.InstallPatch(setup[1], guid, torneTecInstallerLog, Verbose);

                        if (RC == 0)
                        {
                            Console.Out.WriteLine(" OK");
                            torneTecInstallerLog.WriteLog("OK");
                        }
                        else if (RC == int.MaxValue)
                        {
                            Console.Out.WriteLine(" nothing to install");
                            torneTecInstallerLog.WriteLog("nothing to install");
                        }
                        else
                        {
                            InstallErrorOccured = true;

                            Console.Out.WriteLine(" not OK");
                            torneTecInstallerLog.WriteLog("not OK");
                        }
                        Count++;
                    }
                }
                else
                {
                    // Write leaves the line open so the result text lands on the same console
                    // line.
                    Console.Out.Write("Installing " + setup[0] + " patches: ");
                    torneTecInstallerLog.WriteLog("Installing " + setup[0] + " patches: ");

                    RC = Helpers.InstallPatch(setup[1], setup[2], torneTecInstallerLog, Verbose);

                    if (RC == 0)
                    {
                        Console.Out.WriteLine(" OK");
                        torneTecInstallerLog.WriteLog("OK");
                    }
                    else if (RC == int.MaxValue)
                    {
                        Console.Out.WriteLine(" nothing to install");
                        torneTecInstallerLog.WriteLog("nothing to install");
                    }
                    else
                    {
                        InstallErrorOccured = true;

                        Console.Out.WriteLine(" not OK");
                        torneTecInstallerLog.WriteLog("not OK");
                    }
                }
            }

            Console.Out.WriteLine("");
            Console.Out.WriteLine("");

            // Report the result of the patch setups
            if (InstallErrorOccured)
            {
                // Errors are reported on the console and in the log, and the exit code is 1.
                Console.Out.WriteLine("One or more errors occured during of patch setups.");
                torneTecInstallerLog.WriteLog("One or more errors occured during of patch setups.");
                // Setting ExitCode instead of calling Exit lets the run go on to the reboot step.
                // The value is returned when Main ends normally.
                Environment.ExitCode = 1;
            }
            else
            {
                Console.Out.WriteLine("All patch setups installed.");
                torneTecInstallerLog.WriteLog("All patch setups installed.");
            }

            Console.Out.WriteLine("");
            Console.Out.WriteLine("");

            // Reboot Check
            bool NeedReboot = false;
            // This second check catches reboots requested by the patch setups that just ran. In
            // unattended mode it is skipped and no reboot is ever started.
            if (!IgnorePendingReboot)
            {
                // Check for required reboot
                if (Helpers.PendingRebootCheck(torneTecInstallerLog))
                {
                    Console.Out.WriteLine("");
                    Console.Out.WriteLine("Reboot your PC to finish setup.");
                    torneTecInstallerLog.WriteLog("Reboot required to finish setup.");
                    Console.Out.WriteLine("");
                    Console.Out.WriteLine("(R)eboot or (C)ancel");

                    bool UserHasChosen = false;
                    while (!UserHasChosen)
                    {
                        while (Console.KeyAvailable)
                        {
                            Console.ReadKey(true);
                        }

                        ConsoleKeyInfo key = Console.ReadKey(true);

                        // Declining only prints a reminder; the run still ends normally with
                        // "finished.".
                        if (key.KeyChar.Equals('C') || key.KeyChar.Equals('c'))
                        {
                            Console.Out.WriteLine(key.KeyChar);
                            Console.Out.WriteLine("");
                            Console.Out.WriteLine("You have chosen NOT to reboot your system now.\n\nHowever, before working with torneTec software again, you must reboot your system to activate the new settings.");
                            torneTecInstallerLog.WriteLog("User cancelled Setup without reboot.");
                            UserHasChosen = true;
                        }
                        if (key.KeyChar.Equals('R') || key.KeyChar.Equals('r'))
                        {
                            torneTecInstallerLog.WriteLog("User accepted to reboot system.");
                            Console.Out.WriteLine(key.KeyChar);
                            UserHasChosen = true;
                            NeedReboot = true;
                        }

                        while (Console.KeyAvailable)
                        {
                            Console.ReadKey(true);
                        }
                    }
                    Console.Out.WriteLine("");
                }
                else if (!IgnorePendingReboot)
                {
                    // With no reboot pending, the program waits for a key so the console output
                    // stays visible.
                    Console.Out.WriteLine("");
                    Console.Out.WriteLine("torneTec Virtual Validation Add-On for torneTec Release 7.4 installed.");

                    Console.Out.WriteLine("");

                    Console.Out.WriteLine("Press any key to exit.");
                    while (Console.KeyAvailable)
                    {
                        Console.ReadKey(true);
                    }
                    Console.ReadKey(true);
                }

                if (NeedReboot)
                {
                    torneTecInstallerLog.WriteLog("Rebooting system.");
                    // RebootSystem starts shutdown.exe with a five-second delay and does not wait
                    // for it, so the lines below are still printed and logged before the restart.
                    Helpers.RebootSystem();
                }
            }
            // Unattended runs reach this line right after the result report. The exit code stays 1
            // if any patch failed.
            Console.Out.WriteLine("finished.");
            torneTecInstallerLog.WriteLog("finished.");
        }
    }
}
