using System;
using System.Collections;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace VirtualValidationAddOnInstaller
{
    /// <summary>
    /// Various helper functions
    /// </summary>
    public static class Helpers
    {
        // Ptrs to DLL import functions
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int SetConsoleTitle(string lpConsoleTitle);

        // Setup GUIDs
        private readonly static string AutomationDeskGUID = "A897EE0C-A7C9-46C2-8B1D-E050BB6DD860";
        private readonly static string ControlDeskGUID = "B6E82BDF-E6C4-44CE-9027-26DE90094DC0";
        private readonly static string PythonExtensionsGUID = "010AA5FD-9950-455E-B560-221589539920";
        private readonly static string HilApiGUID = "8D6B70A9-63D7-494C-9288-03E943181B40";
        private readonly static string RcpHilGUID = "C21C05AC-0184-48EC-84C1-83A6B257FAC";
        private readonly static string SystemDesk32GUID = "F15A4179-4054-4D99-B93D-9C9E258A8350";
        private readonly static string SystemDesk40GUID = "3A400829-B155-4CBE-AB06-0D3A427893D0";
        private readonly static string RealTimeTestingGUID = "7E611BC9-5E2C-4558-8DB3-22DDC138912D";
        private readonly static string VeosGUID = "C0CC2FA1-EB91-474D-A442-30D8F3103C40";
        private readonly static string TargetLink86GUID = "0DF2F80C-4AE5-4638-9EAC-D8175A1096E";
        private readonly static string TargetLink64GUID = "1B0DDB8E-8324-4E11-AFD2-096E6DF906E";

        /// <summary>
        /// Check for AutomationDesk setup
        /// </summary>
        /// <returns></returns>
        public static string CheckForAutomationDesk()
        {
            string guid = AutomationDeskGUID;

            // Returns the GUID when its installation key exists, otherwise an empty string, which
            // the caller treats as not installed.
            return CheckForSetup(guid) ? guid : "";
        }

        /// <summary>
        /// Check for ControlDesk setup
        /// </summary>
        /// <returns></returns>
        public static string CheckForControlDesk()
        {
            string guid = ControlDeskGUID;

            return CheckForSetup(guid) ? guid : "";    
        }

        /// <summary>
        /// Check for Python Extensions setup
        /// </summary>
        /// <returns></returns>
        public static string CheckForPythonExtensions()
        {
            string guid = PythonExtensionsGUID;

            return CheckForSetup(guid) ? guid : "";
        }

        /// <summary>
        /// Check for HIL API setup
        /// </summary>
        /// <returns></returns>
        public static string CheckForHILAPI()
        {
            string guid = HilApiGUID;

            return CheckForSetup(guid) ? guid : "";
        }

        /// <summary>
        /// Check for RCP & HIL setup
        /// </summary>
        /// <returns></returns>
        public static string CheckForRCPHIL(Logger logger)
        {
            // Instance suffixes 1 to F are appended to the base GUID, giving up to 15 candidate
            // installation keys.
            string[] InstanceGUID = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "A", "B", "C", "D", "E", "F" };

            string rcpHilInstanceGUID = "";

            // Only an instance whose InstallationRoot matches TORNETEC_ROOT (case-insensitive) is
            // chosen; without that variable nothing is found. If several match, the last one wins.
            string TORNETEC_ROOT = Environment.GetEnvironmentVariable("TORNETEC_ROOT");
            if (!String.IsNullOrEmpty(TORNETEC_ROOT))
            {
                string subKey = @"SOFTWARE\torneTec\InstallationInformation\InstallationInstances";

                foreach (string instance in InstanceGUID)
                {
                    if (CheckForSetup(RcpHilGUID + instance))
                    {
                        try
                        {
                            // Connect to Registry value
                            RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey + "\\" + RcpHilGUID + instance);

                            // ..and check for value
                            if (key != null)
                            {
                                // A missing InstallationRoot value makes ToString throw; the empty
                                // catch then skips that instance.
                                string value = key.GetValue("InstallationRoot").ToString();
                                if (value.Equals(TORNETEC_ROOT, StringComparison.OrdinalIgnoreCase))
                                {
                                    rcpHilInstanceGUID = RcpHilGUID + instance;
                                }
                                else
                                {
                                    logger.WriteLog("");
                                }
                                key.Close();
                            }
                        }
                        catch { }
                    }
                }
            }
            return rcpHilInstanceGUID;
        }

        /// <summary>
        /// Get the TargetLink instance
        /// </summary>
        public static string[] CheckForTargetLink(Logger logger, bool is64Bit)
        {
            string guid = TargetLink86GUID;
            if (is64Bit)
            {
                guid = TargetLink64GUID;
            }

            // Same 1 to F suffix scheme as RCP & HIL, but every instance found is returned, not
            // only one.
            string[] InstanceGUID = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "A", "B", "C", "D", "E", "F" };
            ArrayList guids = new ArrayList();

            foreach (string instance in InstanceGUID)
            {
                if (CheckForSetup(guid + instance))
                {
                    guids.Add(guid + instance);
                }
            }

            // Returns null rather than an empty array when no instance exists; callers check for
            // null.
            string[] retGuids = null;
            if (guids.Count > 0)
            {
                retGuids = (string[])guids.ToArray(typeof(string));
            }

            return retGuids;
        }

        /// <summary>
        /// Check for Real-Time Testing setup
        /// </summary>
        /// <returns></returns>
        public static string CheckForRealTimeTesting()
        {
            string guid = RealTimeTestingGUID;

            return CheckForSetup(guid) ? guid : "";
        }

        /// <summary>
        /// Check for SystemDesk 3.2 setup
        /// </summary>
        /// <returns></returns>
        public static string CheckForSystemDesk32()
        {
            string guid = SystemDesk32GUID;

            return CheckForSetup(guid) ? guid : "";
        }

        /// <summary>
        /// Check for SystemDesk 4.0 setup
        /// </summary>
        /// <returns></returns>
        public static string CheckForSystemDesk40()
        {
            string guid = SystemDesk40GUID;

            return CheckForSetup(guid) ? guid : "";
        }

        /// <summary>
        /// Check for VEOS
        /// </summary>
        /// <returns></returns>
        public static string CheckForVEOS()
        {
            string guid = VeosGUID;

            return CheckForSetup(guid) ? guid : "";
        }

        /// <summary>
        /// Install patch
        /// </summary>
        public static int InstallPatch(string path, string setupGUID, Logger logger, bool verbose)
        {
            // Returns 0 on success, int.MaxValue when there is nothing to install, otherwise the
            // sum of the setup exit codes, counting 1 for a setup that throws.
            int retValue = 0;
            // Special Treatment for RTT
            if (path.Equals("RTT", StringComparison.OrdinalIgnoreCase))
            {
                retValue = InstallRTT(path, logger);
            }
            else
            {
                // Get location of executable
                string SourceDir = Assembly.GetExecutingAssembly().Location;
                SourceDir = Path.GetDirectoryName(SourceDir);

                if (Directory.Exists(SourceDir + Path.DirectorySeparatorChar + path))
                {
                    // Every DS_*.exe in the product's subfolder next to this executable is run in
                    // turn, in the order returned by GetFiles.
                    string[] filePaths = Directory.GetFiles(SourceDir + Path.DirectorySeparatorChar + path, "DS_*.exe");
                    if (filePaths.Length > 0)
                    {
                        foreach (String f in filePaths)
                        {
                            try
                            {
                                ProcessStartInfo startinfo = new ProcessStartInfo();
                                startinfo.FileName = f;

                                if (!verbose)
                                {
                                    logger.WriteLog("Executing: \"" + f + "\" --nogui --ignorependingreboot --install " + setupGUID);
                                    startinfo.Arguments = "--nogui --ignorependingreboot --install " + setupGUID;
                                }
                                else
                                {
                                    logger.WriteLog("Executing: \"" + f + "\" --nogui --ignorependingreboot --verbose --install " + setupGUID);
                                    startinfo.Arguments = "--nogui --ignorependingreboot --verbose --install " + setupGUID;
                                }
                                startinfo.RedirectStandardOutput = true;
                                startinfo.RedirectStandardError = true;
                                startinfo.UseShellExecute = false;

                                // Both redirected streams are read before waiting for exit, the
                                // error stream in the background, so a child with long output
                                // cannot fill a pipe and stall.
                                Process proc = Process.Start(startinfo);
                                Task<string> stdErrorTask = proc.StandardError.ReadToEndAsync();

                                // Read output
                                string stdOut = proc.StandardOutput.ReadToEnd();
                                logger.WriteLog(stdOut);

                                // Read Error
                                string stdError = stdErrorTask.Result;
                                logger.WriteLog(stdError);

                                proc.WaitForExit();

                                // Exit codes add up, e.g. codes 0 and 3 give 3; a setup that
                                // throws, e.g. when it cannot be started, adds 1.
                                retValue += proc.ExitCode;
                                proc.Close();

                                // Sleep for patch registry information
                                Thread.Sleep(5000);
                            }
                            catch { retValue++; }
                        }
                    }
                    else
                    {
                        // No files found
                        retValue = Int32.MaxValue;
                    }
                }
                else
                {
                    // Nothing to update
                    retValue = Int32.MaxValue;
                }
            }

            return retValue;
        }
        
        /// <summary>
        /// Special treatment for Real-Time Testing setup silent installation
        /// </summary>
        public static int InstallRTT(string path, Logger logger)
        {
            int retValue = 0;

            // Get location of executable
            string SourceDir = Assembly.GetExecutingAssembly().Location;
            SourceDir = Path.GetDirectoryName(SourceDir);

            if (Directory.Exists(SourceDir + Path.DirectorySeparatorChar + path))
            {
                // Real-Time Testing setups run with "/sr" and no output redirect; exit codes add
                // up as in InstallPatch, and a setup that throws adds 1.
                string[] filePaths = Directory.GetFiles(SourceDir + Path.DirectorySeparatorChar + path, "RealTimeTesting*.exe");
                if (filePaths.Length > 0)
                {
                    foreach (String f in filePaths)
                    {
                        try
                        {
                            logger.WriteLog("Executing: \"" + f + "\" /sr");

                            ProcessStartInfo startinfo = new ProcessStartInfo();
                            startinfo.FileName = f;
                            startinfo.Arguments = "/sr";

                            Process proc = Process.Start(startinfo);
                            proc.WaitForExit();
                            retValue += proc.ExitCode;
                            proc.Close();
                        }
                        catch { retValue++; }
                    }
                }
                else
                {
                    // No files found
                    retValue = Int32.MaxValue;
                }
            }
            else
            {
                // Nothing to update
                retValue = Int32.MaxValue;
            }

            return retValue;
        }

        /// <summary>
        /// Check for pending reboot
        /// </summary>
        /// <param name="logger">Logger</param>
        /// <returns>true if reboot is pending</returns>
        public static bool PendingRebootCheck(Logger logger)
        {
            // A reboot counts as pending if Windows has queued file renames or the vendor
            // _PendingReboot key exists; any registry error is logged and returns what was found
            // so far.
            bool PendingReboot = false;
            // string path to the subkey
            string subKey = "";

            try
            {
                // Check for pending Windows Setup operations
                subKey = @"SYSTEM\CurrentControlSet\Control\Session Manager";

                // Connect to Registry value
                RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey);

                // ..and check for PendingFileRenameOperations registry value
                if (key != null)
                {
                    object value = key.GetValue("PendingFileRenameOperations");
                    if (value != null)
                    {
                        string line = value.ToString();
                        if (!String.IsNullOrEmpty(line))
                        {
                            PendingReboot = true;
                        }
                    }
                    key.Close();
                }

                // Check for pending torneTec setup operations
                subKey = @"Software\torneTec\_PendingReboot";

                // Connect to Registry value
                key = Registry.LocalMachine.OpenSubKey(subKey);

                // ..and check for SOFTWARE\torneTec\_PendingReboot registry entry
                if (key != null)
                {
                    PendingReboot = true;
                    key.Close();
                }
            }
            catch (System.Exception e)
            {
                logger.WriteLog(e.Message);
            }
            return PendingReboot;
        }

        /// <summary>
        /// Check if setup is installed by its setup GUID
        /// </summary>
        /// <param name="GUID">Setup GUID</param>
        /// <returns>true if found, otherwise false</returns>
        private static bool CheckForSetup(string GUID)
        {
            // Presence of the instance key alone means installed; access errors count as not
            // installed.
            bool isSetupPresent = false;

            string subKey = @"SOFTWARE\torneTec\InstallationInformation\InstallationInstances";

            try
            {
                // Connect to Registry value
                RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey + "\\" + GUID);

                // ..and check for value
                if (key != null)
                {
                    isSetupPresent = true;
                    key.Close();
                }
            }
            catch
            { }

            return isSetupPresent;
        }

        /// <summary>
        /// Restarts the system after 5 seconds
        /// </summary>
        public static void RebootSystem()
        {
            ProcessStartInfo startinfo = new ProcessStartInfo();
            startinfo.FileName = "shutdown.exe";
            startinfo.CreateNoWindow = true;
            startinfo.WindowStyle = ProcessWindowStyle.Hidden;
            // Restarts in 5 seconds with a message; Process.Start does not wait for shutdown.exe.
            startinfo.Arguments = @"-r -t 5 -c ""torneTec Setup restarts the computer now.""";
            Process.Start(startinfo);
        }
    }
}
