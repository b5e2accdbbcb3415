/*
 * Appends time-stamped lines to one log file in the temp folder. Its name is fixed when the class
 * first loads, so every message in a run goes to the same file. Each write opens, appends to and
 * closes the file, and all errors are swallowed so that logging never stops the caller. Once the
 * file passes 1 MB it is renamed to a numbered backup, older backups move up one number, and a
 * fresh file is started.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace ACLMInstaller
{
    public class LogUtil
    {
        /// <summary>
        /// Built once at type initialisation with a yyyyMMdd-HHmmss stamp, so each run gets its own
        /// base name unless two runs start in the same second.
        /// </summary>
        private static readonly string strFileName = Path.GetTempPath() + @"\ACLMInstallLog" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt";
        private static int MaxTraceFileSize = 1024 * 1024; //1MB

        public static void LogMsg(string message)
        {
            WriteMsg(message);
        }

        public static void LogErr(string message)
        {
            WriteMsg(BuildStackTrace(message));
        }

        private static void WriteMsg(string message)
        {
            try
            {
                //create folder if one doesn't exist.
                if (!Directory.Exists(Path.GetDirectoryName(strFileName)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(strFileName));
                }

                byte[] info = new UTF8Encoding(true).GetBytes(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " - " + message + Environment.NewLine);

                FileStream fStream = new FileStream(strFileName, FileMode.Append, FileAccess.Write);

                // This is the length before the current write, so a file just over 1,048,576 bytes
                // is rotated and the message goes into a newly created file. If StartNewLogFile
                // could not rename the old log, FileMode.Create truncates it.
                if (fStream.Length > MaxTraceFileSize)
                {
                    fStream.Close();
                    fStream.Dispose();
                    StartNewLogFile();
                    fStream = new FileStream(strFileName, FileMode.Create, FileAccess.Write);
                }

                using (fStream)
                {
                    fStream.Write(info, 0, info.Length);
                }
            }
            catch (Exception)
            {
                //do nothing if there is an error.  No MessageBox because we do not want to stop the
                //   calling program because a logging error
            }
        }

        private static string BuildStackTrace(string message)
        {
            // The trace is captured here, so the BuildStackTrace and LogErr frames appear at its
            // top. Passing true asks for file names and line numbers where debug symbols exist.
            StackTrace st = new StackTrace(true);
            StringBuilder strTxt = new StringBuilder(message);
            strTxt.Append(System.Environment.NewLine);
            strTxt.Append("  StackTrace is: ");
            strTxt.Append(st.ToString());

            return strTxt.ToString();
        }

        /// <summary>
        /// Returns the highest backup number among files named like the log plus _N.txt, or 0 when
        /// the log itself is missing or no backup exists. For example, backups _1 and _3 give 3.
        /// </summary>
        private static int GetLogFileNumber()
        {
            int tempNumber = 0;
            try
            {
                if (File.Exists(strFileName))
                {
                    //create folder if one doesn't exist.
                    if (!Directory.Exists(Path.GetDirectoryName(strFileName)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(strFileName));
                    }
                    string subFolderName = Path.GetDirectoryName(strFileName);
                    string tempString = Path.GetFileNameWithoutExtension(strFileName);

                    string[] strFileNames = Directory.GetFiles(subFolderName, tempString + "*");

                    System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex(@"_(\d+)\.txt$", System.Text.RegularExpressions.RegexOptions.Compiled);

                    foreach (string str in strFileNames)
                    {
                        System.Text.RegularExpressions.Match m = rx.Match(str);
                        // Group 0 always exists, so this test passes for every file. For a name
                        // that does not match, Groups[1].Value is empty and TryParse rejects it.
                        if (m != null && m.Groups.Count >= 1)
                        {
                            int currentNumber;
                            if (int.TryParse(m.Groups[1].Value, out currentNumber) && currentNumber >= tempNumber)
                            {
                                tempNumber = currentNumber;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return tempNumber;
        }

        /// <summary>
        /// Keeps at most nine backups. The highest-numbered backup is deleted when its number is 9
        /// or more, _8 down to _1 are each renamed one number up, and the current log becomes _1.
        /// </summary>
        private static void StartNewLogFile()
        {
            //moving existing log files if exist
            try
            {
                int existingFileNumber = GetLogFileNumber();

                string subFolderName = Path.GetDirectoryName(strFileName);
                string tempString = Path.GetFileNameWithoutExtension(strFileName);
                string extName = Path.GetExtension(strFileName);

                if (existingFileNumber > 0)
                {
                    if (existingFileNumber >= 9 && File.Exists(Path.Combine(subFolderName, tempString + "_" + existingFileNumber + extName)))
                    {
                        File.Delete(Path.Combine(subFolderName, tempString + "_" + existingFileNumber + extName));
                    }

                    // Counts downward so each rename goes to a name already freed: _8 moves to _9
                    // before _7 moves to _8.
                    for (int i = 8; i > 0; i--)
                    {
                        string oldFileName = Path.Combine(subFolderName, tempString + "_" + i + extName);
                        if (File.Exists(oldFileName))
                        {
                            File.Move(oldFileName, Path.Combine(subFolderName, tempString + "_" + (i + 1) + extName));
                        }
                    }
                }
                if (File.Exists(strFileName))
                {
                    File.Move(strFileName, Path.Combine(subFolderName, tempString + "_" + 1 + extName));
                }
            }
            catch
            {
            }
        }
    }
}
