/*
 * True only when the LogEnabled app setting reads "true" in any letter case; a missing or other
 * value gives false.
 */
using System;
using System.Configuration;

namespace TelmeTro
{
    public static class Settings
    {
        // appSettings key "LogEnabled" of TelmeTro.exe.config
        public static bool LogEnabled
        {
            get { return String.Compare(ConfigurationManager.AppSettings["LogEnabled"], "true", true) == 0; }
        }
    }
}
