/*
 * Resolves runtime settings for the fund-allocation code. Each property prefers the value exposed
 * by a config manager class and falls back to the application's appSettings only when that value
 * is an empty string. Nothing is cached between reads: every getter evaluates its source again and
 * overwrites its backing field. Reading ERRORLOG_PATH also sets the flag that LEGACY_LOGGING
 * reports, so that flag has meaning only after the path has been read.
 */
using System;
using System.Configuration;
using FT.GenericBL;

namespace RMSComp
{
    public static class ConfigParams
    {
        private static string _PG_FUNDALLOC_MSGCODE = string.Empty;
        public static string PG_FUNDALLOC_MSGCODE
        {
            get
            {
                // Equals is called on the manager value, so it must be non-null. Only an empty
                // string selects the appSettings fallback.
                if (!PGConfigManager.PG_FUNDALLOC_MSGCODE.Equals(string.Empty)) {
                    _PG_FUNDALLOC_MSGCODE = PGConfigManager.PG_FUNDALLOC_MSGCODE; }
                else {
                    // A key missing from appSettings yields null, and that null is returned as is.
                    _PG_FUNDALLOC_MSGCODE = ConfigurationManager.AppSettings["PGWFAMsgCode"]; }
                return _PG_FUNDALLOC_MSGCODE;
            }
        }

        private static string _PG_FALOOPS_COUNTER = string.Empty;
        public static string PG_FALOOPS_COUNTER
        {
            get
            {
                if (!PGConfigManager.PG_FALOOPS_COUNTER.Equals(string.Empty)) {
                    _PG_FALOOPS_COUNTER = PGConfigManager.PG_FALOOPS_COUNTER; }
                else {
                    _PG_FALOOPS_COUNTER = ConfigurationManager.AppSettings["FALoops"]; }
                return _PG_FALOOPS_COUNTER;
            }
        }

        private static string _SINGLE_INTERFACE_FLAG = string.Empty;
        public static string SINGLE_INTERFACE_FLAG
        {
            get
            {
                if(!GenericConfigManager.SINGLEINTERFACE_ACTIVE_STATUS.Equals(string.Empty)) {
                    _SINGLE_INTERFACE_FLAG = GenericConfigManager.SINGLEINTERFACE_ACTIVE_STATUS; }
                else {
                    _SINGLE_INTERFACE_FLAG = ConfigurationManager.AppSettings["CONST_SINGLE_USER_INTERFACE_FLAG"]; }
                return _SINGLE_INTERFACE_FLAG;
            }
        }

        private static string _ERRORLOG_PATH = string.Empty;
        /// <summary>
        /// Only the ERRORLOG_PATH getter writes this, so it stays false until that getter has run
        /// at least once.
        /// </summary>
        private static bool _LEGACY_LOGGING = false;
        public static string ERRORLOG_PATH
        {
            get
            {
                if (!ConfigManager.CONST_STR_LOG.Equals(string.Empty)) {
                    _LEGACY_LOGGING = false;
                    _ERRORLOG_PATH = ConfigManager.CONST_STR_LOG; }
                else {
                    _LEGACY_LOGGING = true;
                    try {
                        // AppSettings returns null for an absent key, so the ?? moves on to the
                        // CONST_STR_LOG key when the first key is missing.
                        _ERRORLOG_PATH = ConfigurationManager.AppSettings["CONST_STR_INETNETLOG"] ?? ConfigurationManager.AppSettings["CONST_STR_LOG"]; }
                    catch { _ERRORLOG_PATH = ConfigurationManager.AppSettings["CONST_STR_LOG"]; }
                }
                return _ERRORLOG_PATH;
            }
        }
        public static bool LEGACY_LOGGING
        {
            get { return _LEGACY_LOGGING; }
        }

        public static bool EXCEPTION_STACKTRACE_STATUS
        {
            get {
                return GenericConfigManager.EXCEPTION_STACKTRACE_STATUS;
            }
        }
    }
}
