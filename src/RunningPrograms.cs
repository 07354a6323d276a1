/*
 * Finds which programs listed in programs.txt, in the directory of the running assembly, are still
 * running, and can stop them. CheckRunningPrograms reads the file through IniFileHandler, collects
 * the values of its GUI and GUIless sections, and keeps only the image names whose process is
 * found. KillProceses takes such a list and kills each matching process. Entries are image names
 * with a four-character extension such as ".exe", which is cut off to get the process name.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace VirtualValidationAddOnInstaller
{
   public static class RunningPrograms
   {
      /// <summary>
      /// Returns true with both lists empty when programs.txt does not exist. While any listed GUI
      /// process is running, listGuiLessProcesses keeps every GUIless entry from the file, running
      /// or not.
      /// </summary>
      public static bool CheckRunningPrograms(out IList<string> listGuiProcesses,
                                              out IList<string> listGuiLessProcesses,
                                              Logger logger)
      {
         bool returnValue = true;

         listGuiProcesses = new List<string>();
         listGuiLessProcesses = new List<string>();

         string exePath = Assembly.GetExecutingAssembly().Location;
         exePath = Path.GetDirectoryName(exePath);
         string iniFileName = exePath + Path.DirectorySeparatorChar + "programs.txt";
         
         if ( File.Exists(iniFileName) )
         {
            listGuiProcesses.Clear();
            listGuiLessProcesses.Clear();

            logger.WriteLog("Loading process list file \"" + iniFileName + "\".");

            // read ini-file
            IniFileHandler iniFile = new IniFileHandler();
            try
            {
               iniFile.ReadFile(iniFileName, logger);
            }
            catch (System.Exception e)
            {
               logger.WriteLog("Can't read process list file \"" + iniFileName +
                               "\", exception: \"" + e.Message + "\".");
               returnValue = false;
            }

            Section sectionGui = iniFile.GetSection("GUI");
            // Only the values are used; a name with several values adds each of them.
            foreach (string keyName in sectionGui.Settings.Keys)
            {
               IList<string> values = sectionGui.Settings[keyName];
               foreach (string imageName in values)
               {
                  listGuiProcesses.Add(imageName);
               }
            }
            // Iterates over a copy so that entries can be removed from listGuiProcesses inside the
            // loop.
            foreach (string imageName in new List<string>(listGuiProcesses))
            {
               // E.g. "notepad.exe" becomes "notepad", the form GetProcessesByName matches
               // against; the entry must be at least four characters long.
               string processName = imageName.Substring(0, imageName.Length - 4);   // remove ext ".exe"
               Process[] processes = Process.GetProcessesByName(processName);
               // No process with that name means the program is not running, so it is dropped from
               // the result.
               if (processes.Length == 0)
               {
                  listGuiProcesses.Remove(imageName);
               }
               else
               {
                  logger.WriteLog("   GUI process: \"" + processName + "\" is still running.");
               }
            }
            Section sectionGuiLess = iniFile.GetSection("GUIless");
            foreach (string keyName in sectionGuiLess.Settings.Keys)
            {
               // keys are ignored
               IList<string> values = sectionGuiLess.Settings[keyName];
               foreach (string imageName in values)
               {
                  listGuiLessProcesses.Add(imageName);
               }
            }
            // GUIless processes are checked only when no listed GUI program is running.
            if (listGuiProcesses.Count == 0)
            {
               foreach (string imageName in new List<string>(listGuiLessProcesses))
               {
                  string processName = imageName.Substring(0, imageName.Length - 4);   // remove ext ".exe"
                  Process[] processes = Process.GetProcessesByName(processName);
                  if (processes.Length == 0)
                  {
                     listGuiLessProcesses.Remove(imageName);
                  }
                  else
                  {
                     logger.WriteLog("   GUI less process: \"" + processName + "\" is still running - must be terminated.");
                  }
               }
            }
         }

         return returnValue;
      }

      public static void KillProceses(IList<string> listProcessesToKill,
                                      Logger logger)
      {
         // Each image name is matched against the full process list, so every process with that
         // name is killed, not just the first.
         foreach (string imageName in listProcessesToKill)
         {
            string processName = imageName.Substring(0, imageName.Length - 4);   // remove ext ".exe"
            Process[] processList = Process.GetProcesses();
            foreach(Process process in processList)
            {
               // Case-insensitive, as GetProcessesByName matches in CheckRunningPrograms
               if (string.Equals(process.ProcessName, processName, System.StringComparison.OrdinalIgnoreCase))
               {
                  logger.WriteLog("Stopping process: " + processName);
                  // Waits up to 4 seconds per process; the loop goes on even if the process has
                  // not exited by then, or has already exited or can't be stopped.
                  try
                  {
                     process.Kill();
                     process.WaitForExit(4000);
                  }
                  catch { }
               }
            }
         }
      }
   }
}
