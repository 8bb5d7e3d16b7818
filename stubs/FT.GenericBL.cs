// Stand-in for the maker's library FT.GenericBL, which no registry serves: only the members that
// RMSComp calls, written from those calls. Each setting is read from the calling program's
// appSettings under the member's own name and is empty (false, an empty list) when absent.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

namespace FT.GenericBL
{
    public class UserInfo
    {
        public UserInfo(string strUserId, string strGroupId, string strSingleInterfaceFlag, object objExtra)
        {
        }

        /// <summary>Path of the manager's message queue that allocation requests go to.</summary>
        public string PGMsmqpath { get { return ConfigManager.Setting("PGMsmqpath"); } }
    }

    public static class ConfigManager
    {
        internal static string Setting(string strKey)
        {
            return ConfigurationManager.AppSettings[strKey] ?? string.Empty;
        }

        public static string CONST_STR_LOG { get { return Setting("CONST_STR_LOG"); } }
    }

    public static class PGConfigManager
    {
        public static string PG_FUNDALLOC_MSGCODE { get { return ConfigManager.Setting("PG_FUNDALLOC_MSGCODE"); } }
        public static string PG_FALOOPS_COUNTER { get { return ConfigManager.Setting("PG_FALOOPS_COUNTER"); } }
    }

    public static class GenericConfigManager
    {
        public static string SINGLEINTERFACE_ACTIVE_STATUS { get { return ConfigManager.Setting("SINGLEINTERFACE_ACTIVE_STATUS"); } }

        public static bool EXCEPTION_STACKTRACE_STATUS
        {
            get { return ConfigManager.Setting("EXCEPTION_STACKTRACE_STATUS").Trim().Equals("true", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>Manager versions that use the 10.x-plus message layout, keyed by version.</summary>
        public static Dictionary<string, string> MANAGER_VERSION_10XPLUS_LIST
        {
            get
            {
                Dictionary<string, string> dictVersions = new Dictionary<string, string>();
                foreach (string strVersion in ConfigManager.Setting("MANAGER_VERSION_10XPLUS_LIST").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    dictVersions[strVersion] = strVersion;
                }
                return dictVersions;
            }
        }
    }

    public static class ErrorLog
    {
        private static readonly object objLock = new object();

        public static void WriteLog(string strPageName, string strFunctionName, bool bIncludeStackTrace, Exception ex)
        {
            WriteLog(strPageName, strFunctionName, bIncludeStackTrace ? ex.ToString() : ex.Message);
        }

        /// <summary>Appends one line to the day's file in the folder CONST_STR_LOG.</summary>
        public static void WriteLog(string strPageName, string strFunctionName, string strErrorMessage)
        {
            string strFolder = ConfigManager.CONST_STR_LOG;
            lock (objLock)
            {
                if (strFolder != string.Empty)
                {
                    Directory.CreateDirectory(strFolder);
                }
                File.AppendAllText(Path.Combine(strFolder, DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    DateTime.Now.ToString("HH:mm:ss") + " " + strPageName + " " + strFunctionName + ": " + strErrorMessage + Environment.NewLine);
            }
        }
    }
}
