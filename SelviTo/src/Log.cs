/*
 * Appends timestamped lines to one log file per day, named after the given path as base-yyyyMMdd
 * plus the original extension, in the same folder. The constructor creates that folder. Each Write
 * opens, appends and closes the file, so no handle stays open between calls.
 */
using System;
using System.IO;

namespace SelviTo
{
    class Log
    {
        private string _logNameBase;
        private string _logNameDir;
        private string _logNameExt;
        private string _datePattern = "yyyyMMdd";

        public Log(string filepath)
        {
            _logNameDir = Path.GetDirectoryName(filepath);
            _logNameBase = Path.GetFileNameWithoutExtension(filepath);
            _logNameExt = Path.GetExtension(filepath);

            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(_logNameDir);
        }

        public void Write(string entry)
        {
            // The line prefix uses the default DateTime text format in local time.
            DateTime timestamp = DateTime.Now;
            string logDate = DateTime.Now.ToString(_datePattern);

            //Stream the text to a file, appending
            using (FileStream fs = new FileStream(_logNameDir + "\\" + _logNameBase + "-" + logDate + _logNameExt,
                                                  FileMode.Append))
            {
                // Closing the writer flushes the buffered line to the file.
                StreamWriter m_streamWriter = new StreamWriter(fs);
                m_streamWriter.WriteLine(timestamp + " " + entry);
                m_streamWriter.Close();
                fs.Close();
            }
        }
    }
}
