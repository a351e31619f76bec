/*
 * Declares the installer's public operations and the ReturnCode values that pnputil exit codes are
 * compared against.
 */
using System.Collections.Generic;
using CommonUtils.OsCommandLine;

namespace PnPInstaller
{
    public enum ReturnCode
    {
        SUCCESS = 0,
        ERROR = 1,
        PNPUTIL_STILL_RUNNING = 259,
        MARKED_FOR_DELETION = 1072,
        REBOOT_INITIATED = 1641,
        REBOOT_REQUIRED = 3010
    }

    public interface PnPInstallerInterface
    {
        /// <summary>
        /// Init must succeed before Run.
        /// </summary>
        ReturnCode Init(CommandLineParserInterface cmdParser);
        ReturnCode Run();
        int InstallINF(string inf);
        int UninstallINF(string inf);
        ReturnCode InstallInfs(List<string> infs);
        ReturnCode UninstallInfs(List<string> infs);
    }
}
