using System;
using System.IO;

namespace LogRoller
{
    public class LogRoller
    {
        // A log file that has grown past this size is moved aside and a new one is begun.
        public const long MaxLogSize = 5 * 1024 * 1024;

        public string logpath { get; set; }

        public LogRoller()
        {
        }

        public LogRoller(string logpath)
        {
            this.logpath = logpath;
        }

        public void LogMessage(string message)
        {
            fn_write(message);
        }

        public void LogException(Exception ex)
        {
            // The exception's type, message and stack trace.
            fn_write(ex.ToString());
        }

        private void fn_write(string entry)
        {
            FileInfo _file = new FileInfo(logpath);
            if (_file.Exists && _file.Length > MaxLogSize)
            {
                // e.g. sqlcdcapp_log.log is moved to sqlcdcapp_log_20261213151100123.log
                _file.MoveTo(Path.Combine(_file.DirectoryName, Path.GetFileNameWithoutExtension(_file.Name)
                             + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + _file.Extension));
            }
            File.AppendAllText(logpath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + entry + Environment.NewLine);
        }
    }
}
