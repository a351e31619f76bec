/*
 * Wraps the Windows pnputil tool to install, repair or uninstall driver INF packages named on the
 * command line. Main has ParseCMD register and parse the arguments, then requires a log path, and
 * calls PnPInstaller.Init followed by Run. Init must come first because it fills the shared state
 * Run reads: the chosen InstallAction, the list of INF paths and the startup path. Init gathers
 * INFs from files, folders and ZIP archives and resolves each path. Run launches pnputil at least
 * once per INF through RunPnPUtil and folds the exit codes into one ReturnCode, which becomes the
 * process exit code.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Diagnostics;
using CommonUtils.OsDebugLog;
using CommonUtils.OsCommandLine;
using CommonUtils.OsFiles;
using System.Linq;
using System.Globalization;
using System.Reflection;
using System.Threading.Tasks;
using System.Threading;

namespace PnPInstaller
{
    /// <summary>
    /// Mode chosen by InitInstallMode; INSTALL is the constructor's default and is kept when only
    /// the install switch is given.
    /// </summary>
    public enum InstallAction
    {
        INSTALL = 0x0,
        UNINSTALL = 0x1,
        REPAIR = 0x2
    }

    public class PnPInstaller : PnPInstallerInterface
    {
        // ========== PRIVATE INSTANCE FIELDS ========== //
        private LoggerInterface m_logger;
        /// <summary>
        /// Existence checks and INF searches go through this injected object, while ZIP extraction
        /// and temp-folder paths go straight to the real disk.
        /// </summary>
        private FileSystemInterface m_fileSystem;
        private InstallAction m_installAction;
        /// <summary>
        /// INF paths collected by InitInfs, possibly rewritten to startup-path-based paths by
        /// ValidateFiles; Run hands this same list to InstallInfs or UninstallInfs.
        /// </summary>
        private List<string> m_infs;
        /// <summary>
        /// Fallback folder for INF paths that don't exist as given; InitInfs requires it even when
        /// every path resolves on its own.
        /// </summary>
        private string m_startupPath;

        // ========== PUBLIC INSTANCE PROPERTIES ========== //
        public string System32Path
        {
            // Recomputed on every read from the SystemRoot environment variable; RunPnPUtil uses
            // it to locate pnputil.exe.
            get
            {
                string windowsPath = Environment.GetEnvironmentVariable("SystemRoot");
                string pnpUtilFullPath = Path.Combine(windowsPath, "sysnative");
                if (Directory.Exists(pnpUtilFullPath))
                {
                    // External code is running as a 32-bit process (or "Run as 32bit program") and the Operating System is Windows 64-bit (i.e 
                    // the \Windows\sysnative folder exists
                    return pnpUtilFullPath;
                }
                else
                {
                    // External code is running either as 64-bit process or as a 32-bit process on a Windows 32-bit operating system 
                    return Path.Combine(windowsPath, "System32");
                }                    
            }
        }

        // ========== PUBLIC INSTANCE CONSTRUCTORS ========== //
        public PnPInstaller(LoggerInterface logger, FileSystemInterface fileSystem)
        {
            // Starts in INSTALL mode with an empty INF list; the object is not ready for Run until
            // Init succeeds.
            m_installAction = InstallAction.INSTALL;
            m_logger = logger;
            m_fileSystem = fileSystem;
            m_infs = new List<string>();
        }

        // ========== PRIVATE INSTANCE METHODS ========== //
        private ReturnCode InitInstallMode(CommandLineParserInterface cmdParser)
        {
            // Reads the three mode switches, and any parser failure returns ERROR before the mode
            // is touched. When several are set, uninstall wins over repair and repair over
            // install, e.g. -i -u gives UNINSTALL.
            m_logger.Log(LogLevel.DEBUG, nameof(InitInstallMode) + "()");

            // Check should install
            CommandLineParserReturnCode ret = cmdParser.IsSwitchSet(PnPInstallerDefs.CMD_INSTALL_ID, out bool install);
            if (ret != CommandLineParserReturnCode.SUCCESS)
            {
                m_logger.Log(LogLevel.ERROR, $"Failed to get argument \"{PnPInstallerDefs.CMD_INSTALL_ID}\", error code: {ret}");
                return ReturnCode.ERROR;
            }
            // Check should uninstall
            ret = cmdParser.IsSwitchSet(PnPInstallerDefs.CMD_UNINSTALL_ID, out bool uninstall);
            if (ret != CommandLineParserReturnCode.SUCCESS)
            {
                m_logger.Log(LogLevel.ERROR, $"Failed to get argument \"{PnPInstallerDefs.CMD_UNINSTALL_ID}\", error code: {ret}");
                return ReturnCode.ERROR;
            }
            // Check should repair
            ret = cmdParser.IsSwitchSet(PnPInstallerDefs.CMD_REPAIR_ID, out bool repair);
            if (ret != CommandLineParserReturnCode.SUCCESS)
            {
                m_logger.Log(LogLevel.ERROR, $"Failed to get argument \"{PnPInstallerDefs.CMD_REPAIR_ID}\", error code: {ret}");
                return ReturnCode.ERROR;
            }
            // No arguments
            if (!install && !uninstall && !repair)
            {
                m_logger.Log(LogLevel.ERROR, $"Need {PnPInstallerDefs.CMD_INSTALL_ID}/{PnPInstallerDefs.CMD_REPAIR_ID}/{PnPInstallerDefs.CMD_UNINSTALL_ID} argument (-i, -r or -u)");
                return ReturnCode.ERROR;
            }

            // Only the non-default modes are set here; with install alone, m_installAction keeps
            // INSTALL from the constructor.
            if (uninstall)
            {
                m_installAction = InstallAction.UNINSTALL;
            }
            else if (repair)
            {
                m_installAction = InstallAction.REPAIR;
            }

            return ReturnCode.SUCCESS;
        }

        private ReturnCode InitInfs(CommandLineParserInterface cmdParser)
        {
            // Both the files and startup-path values must be present before any file is touched.
            // The files value is then expanded into INF paths appended to m_infs, and the startup
            // path is read last.
            m_logger.Log(LogLevel.DEBUG, nameof(InitInfs) + "()");

            // Files
            CommandLineParserReturnCode ret = cmdParser.IsValueSet(PnPInstallerDefs.CMD_FILES_ID, out bool filesSet);
            if (ret != CommandLineParserReturnCode.SUCCESS)
            {
                m_logger.Log(LogLevel.ERROR, $"Failed to get argument \"{PnPInstallerDefs.CMD_FILES_ID}\", error code: {ret}");
                return ReturnCode.ERROR;
            }
            if (!filesSet)
            {
                m_logger.Log(LogLevel.ERROR, $"The value \"{PnPInstallerDefs.CMD_FILES_ID}\" is not set");
                return ReturnCode.ERROR;
            }

            // Startup path
            ret = cmdParser.IsValueSet(PnPInstallerDefs.CMD_STARTUP_PATH_ID, out bool startupPathSet);
            if (ret != CommandLineParserReturnCode.SUCCESS)
            {
                m_logger.Log(LogLevel.ERROR, $"Failed to get argument \"{PnPInstallerDefs.CMD_STARTUP_PATH_ID}\", error code: {ret}");
                return ReturnCode.ERROR;
            }
            if (!startupPathSet)
            {
                m_logger.Log(LogLevel.ERROR, $"The value \"{PnPInstallerDefs.CMD_STARTUP_PATH_ID}\" is not set");
                return ReturnCode.ERROR;
            }

            // The GetValue return code is ignored; a null or empty result is caught by the check
            // below.
            cmdParser.GetValue(PnPInstallerDefs.CMD_FILES_ID, out string filesString);
            if (string.IsNullOrEmpty(filesString))
            {
                m_logger.Log(LogLevel.ERROR, "filesString is empty");
                return ReturnCode.ERROR;
            }

            // Separate files with space (\s), exmaple: file1.inf dir2 file3.zip ==> 
            // results string[] { "file1.inf", "dir2", "file3.zip" }
            List<string> files = new List<string>(filesString.Split(' '));

            // Each entry is tried as a folder first, then by extension, matched
            // case-insensitively. Folders and ZIPs contribute every .inf in any subfolder, an .inf
            // path is added as is without checking that it exists, and any other entry is skipped
            // silently. For example, "a.inf drv c.txt" adds a.inf plus all INFs under drv and
            // ignores c.txt.
            foreach (string file in files)
            {
                // Extract all inf file paths and add to m_infs
                if (m_fileSystem.DirectoryExists(file))
                {
                    string[] infs = m_fileSystem.GetFilesFromDirectory(file, "*.inf", SearchOption.AllDirectories);
                    m_infs.AddRange(infs);
                }
                else if (string.Compare(Path.GetExtension(file), ".inf", true, CultureInfo.InvariantCulture) == 0)
                {
                    m_infs.Add(file);
                }
                else if (string.Compare(Path.GetExtension(file), ".zip", true, CultureInfo.InvariantCulture) == 0)
                {
                    // A ZIP is extracted into a new temp folder, which is then searched like a folder.
                    string extractPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                    // A missing or unreadable archive throws here; the exception isn't caught in
                    // this method and ends in Main's handler as ERROR. Nothing here deletes the
                    // folder, so the extracted INFs are still on disk when Run passes them to
                    // pnputil.
                    ZipFile.ExtractToDirectory(file, extractPath);
                    m_infs.AddRange(m_fileSystem.GetFilesFromDirectory(extractPath, "*.inf", SearchOption.AllDirectories));
                }
            }

            // Input that yields no INF at all, such as only folders or ZIPs without any, fails
            // here.
            if (m_infs.Count() == 0)
            {
                m_logger.Log(LogLevel.ERROR, "m_infs is empty");
                return ReturnCode.ERROR;
            }

            // Read only after the INFs are collected; ValidateFiles relies on it being non-empty.
            cmdParser.GetValue(PnPInstallerDefs.CMD_STARTUP_PATH_ID, out m_startupPath);
            if (string.IsNullOrEmpty(m_startupPath))
            {
                m_logger.Log(LogLevel.ERROR, "m_startupPath is empty");
                return ReturnCode.ERROR;
            }

            return ReturnCode.SUCCESS;
        }

        // ========== PUBLIC INSTANCE METHODS ========== //
        public ReturnCode Init(CommandLineParserInterface cmdParser)
        {
            // The order matters: the mode, then the INF list, then ValidateFiles, which needs both
            // m_infs and m_startupPath from InitInfs. The first failing step's code is returned
            // and the later steps are skipped.
            m_logger.Log(LogLevel.DEBUG, nameof(Init) + "()");

            // Install mode
            ReturnCode ret = InitInstallMode(cmdParser);
            if (ret != ReturnCode.SUCCESS)
            {
                m_logger.Log(LogLevel.ERROR, $"Failed to initialize installation mode, error code: {ret}");
                return ret;
            }
            // Infs
            ret = InitInfs(cmdParser);
            if (ret != ReturnCode.SUCCESS)
            {
                m_logger.Log(LogLevel.ERROR, $"Failed to initialize infs array, error code: {ret}");
                return ret;
            }
            // Validate all files and directories exist
            ret = ValidateFiles();
            if (ret != ReturnCode.SUCCESS)
            {
                m_logger.Log(LogLevel.ERROR, "Failed to validate files");
                return ret;
            }

            return ReturnCode.SUCCESS;
        }

        /// <summary>
        /// Checks each collected path in place and may replace it with a startup-path-based one.
        /// The first unresolved entry stops the scan with ERROR, and any exception is logged and
        /// turned into ERROR.
        /// </summary>
        private ReturnCode ValidateFiles()
        {
            try
            {
                m_logger.Log(LogLevel.DEBUG, nameof(ValidateFiles) + "()");

                // Set m_infs
                for (int i = 0; i < m_infs.Count; i++)
                {
                    // An entry with no extension must at least exist as a folder.
                    if (string.IsNullOrEmpty(Path.GetExtension(m_infs[i])) && 
                        !m_fileSystem.DirectoryExists(m_infs[i]))
                    {
                        m_logger.Log(LogLevel.ERROR, "Directory doesn't exist: " + m_infs[i]);
                        return ReturnCode.ERROR;
                    }
                    if (!m_fileSystem.FileExists(m_infs[i]))
                    {
                        m_logger.Log(LogLevel.DEBUG, "File \"" + m_infs[i] + "\" doesn't exist in installer location, checking in cache folder");

                        // Path.Combine returns the second argument unchanged when it is rooted, so
                        // only relative entries are really looked up under the startup path; e.g.
                        // drv\a.inf with startup path C:\cache becomes C:\cache\drv\a.inf.
                        string filePath = Path.Combine(m_startupPath, m_infs[i]);
                        if (m_fileSystem.FileExists(filePath))
                        {
                            m_infs[i] = filePath;
                        }
                        else
                        {
                            m_logger.Log(LogLevel.ERROR, "File doesn't exist: " + filePath);
                            return ReturnCode.ERROR;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                m_logger.Log(LogLevel.ERROR, e);
                return ReturnCode.ERROR;
            }

            return ReturnCode.SUCCESS;
        }

        /// <summary>
        /// Runs pnputil.exe hidden with the given arguments, capturing its output. Returns the
        /// tool's exit code and puts its standard output in result; if starting, waiting or reading
        /// throws, the exception is logged and -1 is returned.
        /// </summary>
        private int RunPnPUtil(string args, out string result)
        {
            int retCode = -1;
            result = string.Empty;

            using (Process process = new Process())
            {
                try
                {
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.RedirectStandardInput = true;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.Verb = "runas";
                    process.StartInfo.FileName = Path.Combine(System32Path, "pnputil.exe");
                    process.StartInfo.Arguments = args;

                    m_logger.Log(LogLevel.WARNING, "Execute command Start");
                    process.Start();

                    // Both streams are drained asynchronously before waiting, so pnputil cannot
                    // stall on a full output pipe while this thread waits for it to exit.
                    Task<string> outTask = process.StandardOutput.ReadToEndAsync();
                    Task<string> errTask = process.StandardError.ReadToEndAsync();
                    m_logger.Log(LogLevel.WARNING, "Wait for proccess");
                    // Waits at most 60000 ms, i.e. one minute.
                    bool isFinished = process.WaitForExit(60000);
                    m_logger.Log(LogLevel.WARNING, $"isFinished = {isFinished}");
                    if (!isFinished)
                    {
                        // On timeout the process is killed, and the code below still reads its
                        // output and exit code.
                        m_logger.Log(LogLevel.WARNING, "Going To Kill proccess");
                        // Process.Kill does not have RunAsAdministrator Verb
                        process.Kill();
                        m_logger.Log(LogLevel.WARNING, "proccess Killed");
                    }
                    // Result blocks until the stream closes, which happens once pnputil exits or
                    // is killed.
                    m_logger.Log(LogLevel.WARNING, $"Output = {outTask.Result}");
                    m_logger.Log(LogLevel.WARNING, $"ExitCode = {process.ExitCode}");
                    if (!string.IsNullOrEmpty(errTask.Result))
                    {
                        m_logger.Log(LogLevel.WARNING, $"Error = {errTask.Result}");
                    }
                    result = outTask.Result;

                    // Get the exit code before disposing the proccess
                    retCode = process.ExitCode;
                    process.Close();
                }
                catch (Exception e)
                {
                    m_logger.Log(LogLevel.ERROR, e);
                }
            }

            return retCode;
        }

        /// <summary>
        /// INSTALL and REPAIR both run the same install pass, and UNINSTALL runs the removal pass.
        /// The pass result is returned after a one-second pause, e.g. REBOOT_REQUIRED when any INF
        /// asked for a restart.
        /// </summary>
        public ReturnCode Run()
        {
            m_logger.Log(LogLevel.DEBUG, nameof(Run) + "()");

            ReturnCode overallRet = ReturnCode.SUCCESS;
            string infsString = string.Join(", ", m_infs);

            if (m_installAction == InstallAction.INSTALL || m_installAction == InstallAction.REPAIR)
            {
                m_logger.Log(LogLevel.DEBUG, "Installing: " + infsString);
                overallRet = InstallInfs(m_infs);
            }
            else if (m_installAction == InstallAction.UNINSTALL)
            {
                m_logger.Log(LogLevel.DEBUG, "Uninstalling: " + infsString);
                overallRet = UninstallInfs(m_infs);
            }

            Thread.Sleep(1000);
            return overallRet;
        }

        /// <summary>
        /// Stages the INF with /add-driver but without /install and reads the name pnputil reports
        /// from its output. A non-zero exit code throws; output with no "Published Name" line
        /// yields an empty string.
        /// </summary>
        private string GetPublishedName(string inf)
        {
            string output;
            string name = string.Empty;
            if (RunPnPUtil($"/add-driver \"{inf}\"", out output) != 0)
            {
                throw new Exception("RunPnPUtil has returned error");
            }
            if (!string.IsNullOrEmpty(output))
            {
                // Lines are split on \n only, so each keeps its trailing \r, which is stripped
                // below.
                string[] lines = output.Split('\n');
                int index = -1;
                foreach (string line in lines)
                {
                    index = line.IndexOf("Published Name");
                    if (index != -1)
                    {
                        output = line;
                        break;
                    }
                }
                if (index != -1)
                {
                    // Takes the second colon-separated piece with spaces and \r removed, e.g.
                    // "Published Name:     oem12.inf\r" gives "oem12.inf".
                    name = output.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1].Replace("\r", string.Empty).Replace(" ", string.Empty);
                }
            }
            return name;
        }

        /// <summary>
        /// Install an INF using full path.
        /// Return values:
        ///     0 = Success
        ///     1 = Error
        ///     259 = Still processing
        ///     1072 = Device marked for deletion
        /// </summary>
        /// <param name="inf">INF file path to install</param>
        /// <returns>One of the above values</returns>
        public int InstallINF(string inf)
        {
            string output;
            // A single pnputil call adds the package with /install; its exit code is returned
            // unchanged, or -1 when RunPnPUtil hit an exception.
            return RunPnPUtil($"/add-driver \"{inf}\" /install", out output);
        }

        /// <summary>
        /// Uninstall an INF, will try to install it first to extract the published name
        /// and then deletes it by it's published name.
        /// Return values:
        ///     0 = Success
        ///     1 = Error
        ///     259 = Still processing
        ///     1072 = Device marked for deletion
        /// </summary>    
        /// <param name="inf">INF file path to uninstall</param>
        /// <returns>One of the above values</returns>
        public int UninstallINF(string inf)
        {
            // Starts at -1, which stays the result when no published name is found, and
            // UninstallInfs treats -1 as a failure. Exceptions from GetPublishedName propagate to
            // the caller and on up to Main.
            int ret = -1;
            string name = GetPublishedName(inf);
            if (!string.IsNullOrEmpty(name))
            {
                string output;
                ret = RunPnPUtil($"/delete-driver {name} /uninstall /f", out output);
            }
            return ret;
        }

        public ReturnCode InstallInfs(List<string> infs)
        {
            // INFs are processed in order. A marked-for-deletion or reboot-required code is
            // remembered as REBOOT_REQUIRED and the loop goes on, and success or still-running
            // count as done. Any other code, including -1, stops at once with ERROR and later INFs
            // are not attempted. E.g. codes 0, 3010, 0 give REBOOT_REQUIRED, while 3010 then 1
            // gives ERROR.
            ReturnCode overallRet = ReturnCode.SUCCESS;
            m_logger.Log(LogLevel.INFO, "Installing Infs");
            foreach (string inf in infs)
            {
                m_logger.Log(LogLevel.INFO, "Installing " + inf);
                int ret = InstallINF(inf);
                if ((ret == (int)ReturnCode.MARKED_FOR_DELETION) || (ret == (int)ReturnCode.REBOOT_REQUIRED))
                {
                    overallRet = ReturnCode.REBOOT_REQUIRED;
                    continue;
                }
                else if (ret == (int)ReturnCode.SUCCESS || ret == (int)ReturnCode.PNPUTIL_STILL_RUNNING)
                {
                    continue;
                }
                m_logger.Log(LogLevel.ERROR, $"Failed to install INF, error code: {ret}");
                return ReturnCode.ERROR;
            }
            return overallRet;
        }

        public ReturnCode UninstallInfs(List<string> infs)
        {
            // Folds uninstall results by the same rules as InstallInfs, stopping at the first
            // unexpected code.
            ReturnCode overallRet = ReturnCode.SUCCESS;
            m_logger.Log(LogLevel.INFO, "Uninstalling Infs");
            foreach (string inf in infs)
            {
                m_logger.Log(LogLevel.INFO, "Uninstalling " + inf);
                int ret = UninstallINF(inf);
                if ((ret == (int)ReturnCode.MARKED_FOR_DELETION) || (ret == (int)ReturnCode.REBOOT_REQUIRED))
                {
                    overallRet = ReturnCode.REBOOT_REQUIRED;
                    continue;
                }
                else if (ret == (int)ReturnCode.SUCCESS || ret == (int)ReturnCode.PNPUTIL_STILL_RUNNING)
                {
                    continue;
                }
                m_logger.Log(LogLevel.ERROR, $"Failed to uninstall INF, error code: {ret}");
                return ReturnCode.ERROR;
            }
            return overallRet;
        }
    }

    /// <summary>
    /// Entry point that wires the command-line parser, the logger and the file system into a
    /// PnPInstaller.
    /// </summary>
    class PnPInstallerProgram
    {
        /// <summary>
        /// Registers all switches and values, then parses args. A failed registration throws
        /// AddParameterException, which the catch below turns into ERROR, as it does any other
        /// exception.
        /// </summary>
        public static ReturnCode ParseCMD(string[] args, ref CommandLineParserInterface cmdParser)
        {
            try
            {

                // Make sure to get the correct version of the program, since this assembly is a dependency
                string productVersion = FileVersionInfo.GetVersionInfo(
                    Assembly.GetExecutingAssembly().Location).FileVersion;

                cmdParser.InitCommandLineParser(
                    PnPInstallerDefs.PROGRAM_NAME,
                    PnPInstallerDefs.PROGRAM_DESC,
                    productVersion);

                // SWITCHES                
                if (cmdParser.AddSwitch(PnPInstallerDefs.CMD_INSTALL_ID, PnPInstallerDefs.CMD_INSTALL_PARAMS, PnPInstallerDefs.CMD_INSTALL_DESC) != CommandLineParserReturnCode.SUCCESS)
                {
                    throw new AddParameterException(PnPInstallerDefs.CMD_INSTALL_ID);
                }
                if (cmdParser.AddSwitch(PnPInstallerDefs.CMD_REPAIR_ID, PnPInstallerDefs.CMD_REPAIR_PARAMS, PnPInstallerDefs.CMD_REPAIR_DESC) != CommandLineParserReturnCode.SUCCESS)
                {
                    throw new AddParameterException(PnPInstallerDefs.CMD_REPAIR_ID);
                }
                if (cmdParser.AddSwitch(PnPInstallerDefs.CMD_UNINSTALL_ID, PnPInstallerDefs.CMD_UNINSTALL_PARAMS, PnPInstallerDefs.CMD_UNINSTALL_DESC) != CommandLineParserReturnCode.SUCCESS)
                {
                    throw new AddParameterException(PnPInstallerDefs.CMD_UNINSTALL_ID);
                }

                // VALUES
                if (cmdParser.AddValue(PnPInstallerDefs.CMD_FILES_ID, PnPInstallerDefs.CMD_FILES_PARAMS, PnPInstallerDefs.CMD_FILES_DESC) != CommandLineParserReturnCode.SUCCESS)
                {
                    throw new AddParameterException(PnPInstallerDefs.CMD_FILES_ID);
                }
                if (cmdParser.AddValue(PnPInstallerDefs.CMD_LOG_PATH_ID, PnPInstallerDefs.CMD_LOG_PATH_PARAMS, PnPInstallerDefs.CMD_LOG_PATH_DESC) != CommandLineParserReturnCode.SUCCESS)
                {
                    throw new AddParameterException(PnPInstallerDefs.CMD_LOG_PATH_ID);
                }
                if (cmdParser.AddValue(PnPInstallerDefs.CMD_STARTUP_PATH_ID, PnPInstallerDefs.CMD_STARTUP_PATH_PARAMS, PnPInstallerDefs.CMD_STARTUP_PATH_DESC) != CommandLineParserReturnCode.SUCCESS)
                {
                    throw new AddParameterException(PnPInstallerDefs.CMD_STARTUP_PATH_ID);
                }
                if (cmdParser.AddSwitch(PnPInstallerDefs.CMD_HELP_ID, PnPInstallerDefs.CMD_HELP_PARAMS, PnPInstallerDefs.CMD_HELP_DESC) != CommandLineParserReturnCode.SUCCESS)
                {
                    throw new AddParameterException(PnPInstallerDefs.CMD_HELP_ID);
                }

                // PARSE
                CommandLineParserReturnCode ret = cmdParser.Parse(args);
                if (ret != CommandLineParserReturnCode.SUCCESS)
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"Failed to parse arguments, error code: {ret}");
                    return ReturnCode.ERROR;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Log(LogLevel.ERROR, e);
                return ReturnCode.ERROR;
            }

            return ReturnCode.SUCCESS;
        }

        /// <summary>
        /// The returned int is the process exit code, taken from ReturnCode. A run needing a
        /// restart exits with 3010 after being logged as a failed run, because Run's result is
        /// compared only with SUCCESS. Exceptions, including a missing log path, end as ERROR.
        /// </summary>
        static int Main(string[] args)
        {
            int retCode = (int)ReturnCode.SUCCESS;
            CommandLineParserInterface cmdParser;
            string logPath = null;

            try
            {
                cmdParser = new CommandLineParser();

                // Parse
                ReturnCode ret = ParseCMD(args, ref cmdParser);
                if (ret != ReturnCode.SUCCESS)
                {
                    Logger.Instance.Log(LogLevel.ERROR, "Failed to parse command line");
                    return (int)ret;
                }

                PnPInstaller pnpInstaller = new PnPInstaller(
                    Logger.Instance,
                    new FileSystem(new DirectoryInfoWrapper()));

                // Help
                cmdParser.IsSwitchSet(PnPInstallerDefs.CMD_HELP_ID, out bool helpSet);
                // Help is checked before the log path is required, so -h alone, or no arguments at
                // all, prints usage and exits with SUCCESS. The IsSwitchSet return code is not
                // checked here.
                if (helpSet || args.Length == 0)
                {
                    cmdParser.Help();
                    return (int)ReturnCode.SUCCESS;
                }

                // LogPath
                cmdParser.GetValue(PnPInstallerDefs.CMD_LOG_PATH_ID, out logPath);
                if (string.IsNullOrEmpty(logPath))
                {
                    throw new MissingArgumentException("LogPath argument is missing (-l)");
                }
                // Messages logged before this line, such as parse errors, are written before any
                // log file path has been set.
                Logger.Instance.LogFilePath = logPath;

                Logger.Instance.Log(LogLevel.WARNING, nameof(Main) + "()");
                Logger.Instance.Log(LogLevel.WARNING, "args = " + string.Join(", ", args));

                // Init
                ret = pnpInstaller.Init(cmdParser);
                if (ret != ReturnCode.SUCCESS)
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"Failed to initialize PnPInstaller, error code: {ret}");
                    return (int)ret;
                }

                // Run
                Logger.Instance.Log(LogLevel.DEBUG, "CurrentDirectory = " + Directory.GetCurrentDirectory());
                ret = pnpInstaller.Run();
                if (ret != ReturnCode.SUCCESS)
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"Failed to run PnPInstaller, error code: {ret}");
                    return (int)ret;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Log(LogLevel.ERROR, e);
                retCode = (int)ReturnCode.ERROR;
            }

            return retCode;
        }
    }
}
