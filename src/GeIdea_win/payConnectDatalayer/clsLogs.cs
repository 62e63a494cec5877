/*
 * Appends timestamped INFO lines to a log file chosen by name under the user's local application
 * data, in an EvveVo\Logs folder that the constructor creates.
 */
using System;
using System.IO;

namespace payConnectDatalayer
{
    public class clsLogs
    {
        private String logFile;

        public clsLogs(String name)
        {
            String logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvveVo\\Logs");
            Directory.CreateDirectory(logFolder);
            logFile = Path.Combine(logFolder, name + ".log");
        }

        public void info(String msg)
        {
            // Each call opens, appends one line to and closes the file.
            File.AppendAllText(logFile, String.Format("{0} INFO {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), msg) + Environment.NewLine);
        }
    }
}
