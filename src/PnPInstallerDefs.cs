/*
 * Holds the constant strings ParseCMD uses to register the command-line options and Init and Main
 * use to query them. Each option has an id, a parameter spec and a help description, kept in three
 * parallel groups.
 */
namespace PnPInstaller
{
    public static class PnPInstallerDefs
    {
        public const string PROGRAM_NAME = "PnPInstaller";
        public const string PROGRAM_DESC = "This program is a wrapper for pnputil, it can install, uninstall or repair an INF installation.\n" +
                                           "PnPInstaller {-i | -u | -r} -f Files -l LogPath -s StartupPath [-h]";
        // Command ids
        public const string CMD_INSTALL_ID = "install";
        /// <summary>
        /// Ids are the keys for every later IsSwitchSet, IsValueSet and GetValue call; the same
        /// constant is used at registration and lookup.
        /// </summary>
        public const string CMD_REPAIR_ID = "repair";
        public const string CMD_UNINSTALL_ID = "uninstall";
        public const string CMD_FILES_ID = "files";
        public const string CMD_LOG_PATH_ID = "logPath";
        public const string CMD_STARTUP_PATH_ID = "startupPath";
        public const string CMD_HELP_ID = "help";

        // Command parameters
        public const string CMD_INSTALL_PARAMS = "i|install";
        /// <summary>
        /// Each spec joins the one-letter form from the usage line and a long form with '|', e.g.
        /// r|repair for -r.
        /// </summary>
        public const string CMD_REPAIR_PARAMS = "r|repair";
        public const string CMD_UNINSTALL_PARAMS = "u|uninstall";
        public const string CMD_FILES_PARAMS = "f|files";
        public const string CMD_LOG_PATH_PARAMS = "l|logpath";
        public const string CMD_STARTUP_PATH_PARAMS = "s|startuppath";
        public const string CMD_HELP_PARAMS = "h|help";

        // Command description
        public const string CMD_INSTALL_DESC = "Install INF";
        public const string CMD_REPAIR_DESC = "Repair INF";
        public const string CMD_UNINSTALL_DESC = "Uninstall INF";
        public const string CMD_FILES_DESC = "INF files / Directories that contain INFs / ZIPs that contain INFs";
        public const string CMD_LOG_PATH_DESC = "Path to log file";
        public const string CMD_STARTUP_PATH_DESC = "Working directory";
        public const string CMD_HELP_DESC = "Show this help message";
    }
}
