using System;
using System.Text;
using System.Threading;
using System.IO;
using System.Runtime.CompilerServices;

namespace KUtilities
{

    /// <summary>
    /// Used by the program to write messages to a log file, for debug purposes.
    /// </summary>
    public static class Logger
    {

        /// <summary>
        /// a static StreamWriter used for the log file
        /// </summary>
        static StreamWriter LogWriter;
        // used to control enabling/disabling the user log.
        public static bool EnableLog
        {
            get { return enableUserLog; }
            set { enableUserLog = value; }
        }

        //used to toggle logging - my records..
        private static bool enableUserLog = false;

        
        // used to control enabling/disabling the developer log.

        public static bool EnableTelvilorLog
        {
            get { return enableTelvilorLog; }
            set { enableTelvilorLog = value; }
        }

        //used to toggle logging - my log file - developer log file
        private static bool enableTelvilorLog = false;

        public static void Log(byte[] arr)
        {
            // Example: bytes {1, 0, 3} are logged as "noResponseCounters state is: 1 0 3 ".
            StringBuilder sb = new StringBuilder("noResponseCounters state is: ");
            foreach (byte b in arr)
            {
                sb.Append(b.ToString());
                sb.Append(' ');
            }
            Logger.Log(sb.ToString());
        }


        private static void writeToFile(string fileName, string message)
        {
            // The writer is reopened on every call, creating the file if needed or appending to it
            // otherwise.
            if (!File.Exists(fileName))
            {
                LogWriter = new System.IO.StreamWriter(fileName);
            }
            else
            {
                LogWriter = File.AppendText(fileName);
            }

            // Example line: "14:05:09 :: started." The time is already a string here, so the G
            // format has no effect on it.
            message = String.Format("{0:G} :: {1}.", DateTime.Now.ToString("H:mm:ss"), message);
            LogWriter.WriteLine(message);
            LogWriter.Flush();
        }

        /// <summary>
        /// Writes log messages to a file named after the current date, in the given path argument. If no path is given,
        /// i.e. - empty string or null, then the file is written in the working directory.
        /// </summary>
        /// <param name="path">Path to write the log files in. if this parameter is empty(!) or null, then the writing
        ///                    is done into the working directory. Note that if the path doesn't exist - exception will be thrown.
        /// </param>
        /// <param name="baseName">Base of the file name to use. The format will be: [baseName][DateTime-last-name], e.g. - d:\tmp\VSPManager04.08.14.txt
        /// </param>
        /// <param name="message">The message to be written to the log.</param>
        // LogByDate and Log share the static LogWriter, so only one call of either runs at a time.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void LogByDate(string path, string baseName, string message)
        {
            // Example: baseName "VSPManager" on 4 August 2014 gives "VSPManager04.08.14.txt", so
            // each day gets its own file.
            string fullfilename = baseName + DateTime.Now.ToString("dd.MM.yy")+".txt";
            
            // if the path is empty or null - skip writing the path, we're writing into the working directory.
            if (path != "" && path != null)
                fullfilename = Path.Combine(path, fullfilename);


            try
            {
                writeToFile(fullfilename, message);
            }
            catch(Exception e)
            {
                // if got exception, the file is in use. getting here means we tried it only once.
                // give some time for the file to be officially closed and try to write again to the log.
                Thread.Sleep(500);
                // The retry is not caught, so a second failure reaches the caller, after finally
                // has closed the writer.
                writeToFile(fullfilename, message);
            }
            finally
            {
                // LogWriter is a shared static, and closing it after each message releases the
                // file so the next call can open it again.
                if (LogWriter != null)
                    LogWriter.Close();
            }

        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Log(string message)
        {
            try
            {
                // This log always goes to LogFile.txt in the working directory, whatever path
                // LogByDate uses.
                if (!File.Exists("LogFile.txt"))
                {
                    LogWriter = new System.IO.StreamWriter("LogFile.txt");
                }
                else
                {
                    LogWriter = File.AppendText("LogFile.txt");
                }

                // Any failure while opening or writing is swallowed, so a message can be lost
                // without notice.
                message = String.Format("{0:G}: {1}.", DateTime.Now + "(" + DateTime.Now.Millisecond + ")", message);
                LogWriter.WriteLine(message);
                LogWriter.Flush();
            }
            catch (Exception e)
            {

            }
            finally
            {
                if (LogWriter != null)
                    LogWriter.Close();
            }
        }
        /// <summary>
        /// Only the fixed LogFile.txt is removed; date-named files from LogByDate are left in
        /// place.
        /// </summary>
        public static void deleteLog()
        {
            if (File.Exists("LogFile.txt"))
                File.Delete("LogFile.txt");
        }
    }
}
