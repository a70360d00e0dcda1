using System;
using System.IO;

namespace Lordalix.Logging
{
    /// <summary>
    /// Writes the run's log to a file, one line a call. It never writes to standard output, which
    /// carries the sensor's XML; with no file name it writes nothing.
    /// </summary>
    public class Logger
    {
        private readonly string _fileName;

        public Logger(string fileName, bool append)
        {
            _fileName = fileName;
            if (_fileName != null && !append)
            {
                File.WriteAllText(_fileName, "");
            }
        }

        public void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public void Error(string message, Exception exception)
        {
            Write("ERROR", message + ": " + exception);
        }

        private void Write(string level, string message)
        {
            if (_fileName == null)
            {
                return;
            }

            File.AppendAllText(_fileName, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
        }
    }
}
