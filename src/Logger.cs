/*
 * Keeps one log file per run. The constructor builds a folder under the machine-wide application
 * data folder, named after the given setup GUID, and starts a new file whose name carries the
 * start time. Each WriteLog call then reopens that file, appends one timestamped line and closes
 * it again, so every entry is on disk at once and no handle stays open between calls.
 */
using System;
using System.IO;
using System.Text;

namespace VirtualValidationAddOnInstaller
{
    /// <summary>
    /// Logger class for logging events.
    /// </summary>
    public class Logger
    {
        // Full path of the logfile
        private string logFile;

        public Logger(String setupGUID)
        {
            string writePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                + Path.DirectorySeparatorChar + @"torneTec" + Path.DirectorySeparatorChar + setupGUID;

            if (!Directory.Exists(writePath))
            {
                Directory.CreateDirectory(writePath);
            }

            this.logFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                + Path.DirectorySeparatorChar + @"torneTec" + Path.DirectorySeparatorChar + setupGUID
                + Path.DirectorySeparatorChar + @"torneTecInstaller_" + getTimeString(true) + ".log";

            // With append set to false the file starts empty even if one of that name exists;
            // WriteLog later opens it with append set to true.
            StreamWriter log = new StreamWriter(this.logFile, false, Encoding.UTF8);

            log.WriteLine(getTimeString(false) + ": torneTec VET Add-On for torneTec Release 7.4 started");

            log.Close();
        }

        /// <summary>
        /// Write an entry into the logfile
        /// </summary>
        public void WriteLog(string entry)
        {
            StreamWriter log = new StreamWriter(this.logFile, true, Encoding.UTF8);

            log.WriteLine(getTimeString(false) + ": " + entry);

            log.Close();
        }

        /// <summary>
        /// Get the according timestring
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        private string getTimeString(bool filename)
        {
            string timeString = "";
            if (filename)
            {
                // The file-name form uses only dashes and an underscore as separators, since
                // colons are not allowed in Windows file names, and adds hundredths of a second.
                timeString = string.Format("{0:yyyy-MM-dd_HH-mm-ss-ff}", DateTime.Now);
            }
            else
            {
                timeString = string.Format("{0:yyyy.MM.dd HH:mm:ss}", DateTime.Now);
            }

            return timeString;
        }
    }
}
