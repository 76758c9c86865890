/*
 * Writes log messages to both the console and an append-mode log file, opening and closing the
 * file on every call so nothing stays open between messages. Any exception thrown while writing is
 * caught and its text printed to the console, so a failed file write does not reach the caller.
 */
using System;
using System.IO;

namespace SCMMigrate
{
    public  class Logger
    {

        private static StreamWriter m_stream = null;
        private static String appPath = "";
        private static String fileName = "C:\\SSCMMigrate.log";

        /// <summary>
        /// Changes only where later calls write: the file becomes the given folder plus a backslash
        /// and the fixed log name, replacing the default at the drive root.
        /// </summary>
        public static void SetPath(String path)
        {
            appPath = path;
            fileName = path + "\\SSCMMigrate.log";
        }

        public static void WriteLine(String logLine)
        {
            try
            {                
                // Console output comes before the file is opened, so the message is still shown
                // when opening or writing the file fails.
                Console.WriteLine(logLine);

                // Opening with append set to true adds to an existing log instead of replacing it,
                // and closing right after the flush releases the file for the next call.
                m_stream = new StreamWriter(fileName, true);
                m_stream.WriteLine(logLine);
                m_stream.Flush();
                m_stream.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine(Convert.ToString(e));
            }


        }

        public static void Write(String logString)
        {

            try
            {
                Console.Write(logString);
                
                m_stream = new StreamWriter(fileName, true);
                m_stream.Write(logString);
                m_stream.Flush();
                m_stream.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine(Convert.ToString(e));
            }


        }
    }
}
