/*
 * Holds the file and folder names the program builds its paths from. Each name starts with a
 * backslash so it can be appended straight onto DataFolder, or onto DataFolder plus
 * CachedDataFolder.
 */
using System;

namespace BusinessClasses
{
    public class Config
    {
        public const string LogFileName = "\\CloudConnectorLogs.txt";
        public const string CachedDataFolder = "\\Cached Data";
        public const string CredentialFileName = "\\CloudConnectorCreds.txt";
        public const string WebServiceUrlFileName = "\\CloudConnectorWebServiceURL.txt";
        public const string SetupFileName = "\\CloudConnectorSetup.exe";
        public const string PBMHexFileName = "\\pbm.hex";
        /// <summary>
        /// Computed once per process from the current user's roaming application-data folder; every
        /// path in Helper starts from it.
        /// </summary>
        public static readonly string DataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Cloud Connector";
    }
}
