/*
 * Runs the built PnPInstaller.dll end to end through dotnet, each test in its own temp folder.
 * Each test judges the result by exit code, console text, the run.log the program writes, and the
 * files that appear under the folder's Windows/INF. The constructor climbs from the test binaries
 * to the folder holding stubs and copies pnputil.exe into the temp Windows/System32. Run sets
 * SystemRoot to that Windows folder for the child process. WriteInf and ZipFile build the inputs,
 * and Dispose removes everything.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace PnPInstaller.Tests
{
    /// <summary>
    /// Runs the built program as a child process in a new temp folder whose Windows/System32 holds
    /// a copy of the pnputil stand-in, so every test starts with an empty driver store.
    /// </summary>
    public class PnPInstallerTests : IDisposable
    {
        // ========== PRIVATE INSTANCE FIELDS ========== //
        private string m_dir;

        // ========== PUBLIC INSTANCE CONSTRUCTORS ========== //
        public PnPInstallerTests()
        {
            // xUnit builds a new instance for each test, so every test gets its own folder,
            // deleted again by Dispose.
            m_dir = Directory.CreateTempSubdirectory().FullName;
            string repo = AppContext.BaseDirectory;
            // Walks up one folder per pass from the test output folder until one contains stubs.
            while (!Directory.Exists(Path.Combine(repo, "stubs")))
            {
                // TrimEnd is needed because GetDirectoryName("/x/bin/") returns "/x/bin", so
                // without it the loop would not move up.
                repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            }
            Directory.CreateDirectory(Path.Combine(m_dir, "Windows", "System32"));
            // Tests pass "-s cache" relative to m_dir; only the install test puts an INF in it.
            Directory.CreateDirectory(Path.Combine(m_dir, "cache"));
            File.Copy(Path.Combine(repo, "stubs", "Windows", "System32", "pnputil.exe"), Path.Combine(m_dir, "Windows", "System32", "pnputil.exe"));
        }

        public void Dispose()
        {
            // Recursive delete, since the folder holds subfolders and files.
            Directory.Delete(m_dir, true);
        }

        // ========== PRIVATE INSTANCE METHODS ========== //
        private void WriteInf(string path, string text)
        {
            // Creates any parent folders in path, e.g. drivers/sub for drivers/sub/b.inf.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(m_dir, path)));
            // The appended newline is why expected store texts end in "\n", e.g.
            // "[Version]\nClass=A\n".
            File.WriteAllText(Path.Combine(m_dir, path), text + "\n");
        }

        /// <summary>
        /// The text of each package in the driver store, sorted.
        /// </summary>
        private string[] Store()
        {
            string store = Path.Combine(m_dir, "Windows", "INF");
            // Sorting by text makes comparisons independent of file names and listing order; a
            // missing INF folder counts as an empty store.
            return Directory.Exists(store) ? Directory.GetFiles(store).Select(File.ReadAllText).OrderBy(text => text).ToArray() : new string[0];
        }

        /// <summary>
        /// Returns the exit code, the console output and the text of run.log.
        /// </summary>
        private (int Code, string Console, string Log) Run(params string[] args)
        {
            // Running in m_dir makes relative arguments such as a.inf, run.log and cache resolve
            // inside the temp folder.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = m_dir, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PnPInstaller.dll"));
            // Each element becomes one argument, so "a.inf drivers pack.zip d.inf" reaches the
            // program as a single value with spaces.
            args.ToList().ForEach(start.ArgumentList.Add);
            start.Environment["SystemRoot"] = Path.Combine(m_dir, "Windows");
            using (Process process = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // output pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                string log = Path.Combine(m_dir, "run.log");
                // A missing run.log yields empty text, as when the program stops before taking a
                // log path.
                return (process.ExitCode, output, File.Exists(log) ? File.ReadAllText(log) : string.Empty);
            }
        }

        // ========== TESTS ========== //
        [Theory]
        [InlineData("-h")]
        [InlineData()]
        public void HelpPrintsNameVersionUsageAndEverySwitch(params string[] args)
        {
            // The empty InlineData row runs the program with no arguments, which must also print
            // help and exit 0.
            var result = Run(args);

            Assert.Equal(0, result.Code);
            Assert.Contains("PnPInstaller 1.0.0.0", result.Console);
            Assert.Contains("PnPInstaller {-i | -u | -r} -f Files -l LogPath -s StartupPath [-h]", result.Console);
            // name[0] is the short switch, e.g. "files=" expects "-f, --files=".
            foreach (string name in new[] { "install", "repair", "uninstall", "files=", "logpath=", "startuppath=", "help" })
            {
                Assert.Contains($"-{name[0]}, --{name}", result.Console);
            }
        }

        /// <summary>
        /// Each row is split on single spaces. inLogFile says whether the message is looked for in
        /// run.log or in the console; e.g. the first row has no -l, so its message can only be on
        /// the console.
        /// </summary>
        [Theory]
        [InlineData("-i -f a.inf -s cache", "LogPath argument is missing (-l)", false)]
        [InlineData("-i -l run.log -s cache -f", "Failed to parse arguments, error code: INVALID_VALUE", false)]
        [InlineData("-i -x -l run.log", "Failed to parse arguments, error code: UNKNOWN_ARGUMENT", false)]
        [InlineData("-l run.log -f a.inf -s cache", "Need install/repair/uninstall argument", true)]
        [InlineData("-i -l run.log -s cache", "The value \"files\" is not set", true)]
        [InlineData("-i -l run.log -f a.inf", "The value \"startupPath\" is not set", true)]
        public void BadArgumentsExitWithErrorAndMessage(string args, string message, bool inLogFile)
        {
            var result = Run(args.Split(' '));

            Assert.Equal(1, result.Code);
            Assert.Contains(message, inLogFile ? result.Log : result.Console);
        }

        [Fact]
        public void InstallAddsInfFilesFoldersZipsAndStartupPathInfs()
        {
            WriteInf("a.inf", "[Version]\nClass=A");
            WriteInf("drivers/sub/b.inf", "[Version]\nClass=B");
            WriteInf("zip/c.inf", "[Version]\nClass=C");
            // c.inf reaches the program only inside pack.zip; zip itself is not named in -f.
            ZipFile.CreateFromDirectory(Path.Combine(m_dir, "zip"), Path.Combine(m_dir, "pack.zip"));
            // d.inf is named in -f without a path but exists only under cache, the -s folder.
            WriteInf("cache/d.inf", "[Version]\nClass=D");

            var result = Run("-i", "-f", "a.inf drivers pack.zip d.inf", "-l", "run.log", "-s", "cache");

            Assert.Equal(0, result.Code);
            // Store is sorted by text, so A to D match this order whatever order they were
            // installed in.
            Assert.Equal(new[] { "A", "B", "C", "D" }.Select(c => $"[Version]\nClass={c}\n"), Store());
            foreach (string inf in new[] { "a.inf", "b.inf", "c.inf", "d.inf" })
            {
                // \S* allows any path before the name, since b.inf is found two folders below
                // drivers.
                Assert.Matches($@"Installing \S*{inf}", result.Log);
            }
        }

        [Fact]
        public void RepairInstalls()
        {
            WriteInf("a.inf", "[Version]\nClass=A");

            Assert.Equal(0, Run("-r", "-f", "a.inf", "-l", "run.log", "-s", "cache").Code);
            Assert.Equal(new[] { "[Version]\nClass=A\n" }, Store());
        }

        [Fact]
        public void UninstallRemovesOnlyTheGivenPackages()
        {
            WriteInf("a.inf", "[Version]\nClass=A");
            WriteInf("b.inf", "[Version]\nClass=B");
            WriteInf("c.inf", "[Version]\nClass=C");
            // Installs all three first, so the uninstall has packages to remove.
            Assert.Equal(0, Run("-i", "-f", "a.inf b.inf c.inf", "-l", "run.log", "-s", "cache").Code);

            Assert.Equal(0, Run("-u", "-f", "a.inf c.inf", "-l", "run.log", "-s", "cache").Code);
            // Comparing the whole store shows B was kept, not only that A and C are gone.
            Assert.Equal(new[] { "[Version]\nClass=B\n" }, Store());
        }

        [Theory]
        [InlineData("missing.inf a.inf", "File doesn't exist")]
        [InlineData("bad.inf a.inf", "Failed to install INF")]
        public void FailingInfStopsTheRun(string files, string message)
        {
            WriteInf("a.inf", "[Version]\nClass=A");
            // bad.inf has a [Strings] section and no [Version] section.
            WriteInf("bad.inf", "[Strings]");

            // In both rows the failing name comes before a.inf.
            var result = Run("-i", "-f", files, "-l", "run.log", "-s", "cache");

            Assert.Equal(1, result.Code);
            Assert.Contains(message, result.Log);
            // An empty store shows that a.inf, listed after the failing file, was never installed.
            Assert.Empty(Store());
        }
    }
}
