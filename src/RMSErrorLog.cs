/*
 * Writes error entries either to a daily text file or, when legacy logging is off, through the
 * shared FT.GenericBL error log. The static constructor prepares the folder once, before the first
 * WriteLog call. Both WriteLog overloads then pick the destination from
 * ConfigParams.LEGACY_LOGGING on every call. All failures inside the class are swallowed, so
 * logging never throws back into the caller's catch block.
 */
using System;
using System.IO;


namespace RMSComp
{
    internal class ErrorLog
    {
        /// <summary>
        /// Folder for the daily files. Once the static constructor succeeds it ends in a directory
        /// separator, so a file name can be appended to it directly.
        /// </summary>
        private static string FolderPath;
        /// <summary>
        /// Shared writer that is only assigned and closed while oLogLock is held. Each entry opens
        /// and closes its own file through it.
        /// </summary>
        private static StreamWriter sw;
        private static readonly object oLogLock = new object();

        #region "Constructor"

        /// <summary>
        /// Any failure here, such as a missing setting or no permission, is swallowed and leaves
        /// FolderPath as far as it got. The later legacy writes then fail inside their own empty
        /// catch.
        /// </summary>
        static ErrorLog()
        {
            //Writing the Error File.
            try
            {
                FolderPath = ConfigParams.ERRORLOG_PATH;
                if (!Directory.Exists(FolderPath))
                {
                    Directory.CreateDirectory(FolderPath);
                }
                if (!FolderPath.EndsWith(Path.DirectorySeparatorChar))
                {
                    FolderPath = FolderPath + Path.DirectorySeparatorChar;
                }
            }
            catch
            {
            }
        
        }

        #endregion

        #region "Public Methods"

        /// <summary>
        /// Writes Error to the error file.
        /// </summary>
        /// <param name="strPageName">Page Name/Class Name Where error occurs.</param>
        /// <param name="strFunctionName">Function Name Where error occurs.</param>
        /// <param name="ErrorMessage">Description of the error.</param>
        /// <param name="CallStack">Stack Track</param>
        public static void WriteLog(string strPageName, string strFunctionName,Boolean bIncludeStackTrace ,Exception ex)
        {
            
            //Writing the Error File.
            try
            {
                if (ConfigParams.LEGACY_LOGGING)
                {
                    lock (oLogLock)
                    {
                        // The file name is the four-digit year, two-digit month and two-digit day
                        // plus .txt, opened in append mode, so all entries of one day share a
                        // file. The lock keeps two threads from opening it at once or interleaving
                        // their lines.
                        sw = new StreamWriter(FolderPath + DateTime.Now.Year.ToString("0000") + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00") + ".txt", true);
                        // Entry line: HH:mm:ss, page, method and ex.ToString(), which already
                        // includes the stack trace. bIncludeStackTrace is only passed on in the
                        // non-legacy path.
                        sw.WriteLine(DateTime.Now.Hour.ToString("00") + ":" + DateTime.Now.Minute.ToString("00") + ":" + DateTime.Now.Second.ToString("00") + " :   Page Name: " + strPageName + "  MethodName:  " + strFunctionName + "  Error Message: " + ex.ToString());    
                        // An 80-asterisk line separates consecutive entries.
                        sw.WriteLine(new String('*', 80));
                        sw.Close();
                    }
                }
                else
                {
                    FT.GenericBL.ErrorLog.WriteLog(strPageName, strFunctionName, bIncludeStackTrace, ex);
                }
            }
            catch
            {
            }

        }

        /// <summary>
        /// Writes Error to the error file.
        /// </summary>
        /// <param name="strPageName">Page Name/Class Name Where error occurs.</param>
        /// <param name="strFunctionName">Function Name Where error occurs.</param>
        /// <param name="ErrorMessage">Description of the error.</param>
        /// <param name="CallStack">Stack Track</param>
        public static void WriteLog(string strPageName, string strFunctionName, string strErrorMessage)
        {
            //Writing the Error File.
            try
            {
                if (ConfigParams.LEGACY_LOGGING)
                {
                    lock (oLogLock)
                    {
                        sw = new StreamWriter(FolderPath + DateTime.Now.Year.ToString("0000") + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00") + ".txt", true);
                        // Same layout as the exception overload, with the caller's message text in
                        // place of the exception.
                        sw.WriteLine(DateTime.Now.Hour.ToString("00") + ":" + DateTime.Now.Minute.ToString("00") + ":" + DateTime.Now.Second.ToString("00") + " :   Page Name: " + strPageName + "  MethodName:  " + strFunctionName + "  Error Message: " + strErrorMessage);
                        sw.WriteLine(new String('*', 80));
                        sw.Close();
                    }
                }
                else
                {
                    FT.GenericBL.ErrorLog.WriteLog(strPageName, strFunctionName, strErrorMessage);
                }
            }
            catch
            {
            }
        }


        #endregion

    }
}
