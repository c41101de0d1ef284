/*
 * Runs the project's installer under mono through the stub InstallUtil. The static constructor
 * first points PATH at the stubs folder and sends Mono's event log, Mono's registry and the stub
 * service manager into fresh temporary folders. Child processes inherit these settings, so the
 * installer writes where the assertions read: the service record, tray processes found by name,
 * the local-machine Run key and the Application log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;
using Xunit;

namespace DataLoaderService.Tests
{
    public class ProjectInstallerTests : IDisposable
    {
        private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Static initializers run in textual order before the static constructor, so Scm and
        /// Expected must stay above Record, which combines them.
        /// </summary>
        private static readonly string Scm = NewFolder();
        private static readonly ServiceInstaller Expected = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();
        private static readonly string Record = Path.Combine(Scm, Expected.ServiceName);

        static ProjectInstallerTests()
        {
            var path = Environment.GetEnvironmentVariable("PATH");
            // The stubs folder is prepended with the Unix ':' separator, so it is searched before
            // the system folders.
            Environment.SetEnvironmentVariable("PATH", $"{Path.GetFullPath(Path.Combine(Bin, "../stubs"))}:{path}");
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", $"local:{NewFolder()}");
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
            Environment.SetEnvironmentVariable("SCM_ROOT", Scm);
        }

        // No service or tray outlives a test.
        public void Dispose()
        {
            // File.Delete does nothing when the record is already gone, as after an uninstall or a
            // rolled-back install.
            File.Delete(Record);
            foreach (var tray in Trays())
                tray.Kill();
        }

        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        private static EventLogEntry[] Events()
        {
            return new EventLog("Application").Entries.Cast<EventLogEntry>().ToArray();
        }

        private static Process[] Trays()
        {
            return Process.GetProcessesByName("DataLoaderServiceTray");
        }

        private static int InstallUtil(string option, string path = null)
        {
            // With option "" mono receives no option argument, so the stub sees the DLL path as
            // args[0], not "/u", and installs.
            var arguments = $"{Path.Combine(Bin, "InstallUtil.exe")} {option} {Path.Combine(Bin, "DataLoaderService.dll")}";
            var info = new ProcessStartInfo("mono", arguments) { UseShellExecute = false };
            if (path != null)
                info.EnvironmentVariables["PATH"] = path;
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void LogWindowsEventWritesTheExceptionChainAndItsData()
        {
            var outer = new InvalidOperationException("outer failure", new ArgumentException("inner failure"));
            outer.Data["first"] = 1;
            outer.Data["second"] = "two";
            ProjectInstaller.LogWindowsEvent("Something failed.", outer, EventLogEntryType.Error);

            var entry = Events().Last();
            Assert.Equal(EventLogEntryType.Error, entry.EntryType);
            // The source carries the " (64-bit)" suffix exactly when the process is 64-bit, so
            // this check holds for either bitness.
            Assert.Equal(Environment.Is64BitProcess, entry.Source.EndsWith(" (64-bit)"));
            Assert.StartsWith("Something failed.\r\n\r\n", entry.Message);
            foreach (var part in new[] { "outer failure", "inner failure", "- 'first': '1'\r\n", "- 'second': 'two'\r\n" })
                Assert.Contains(part, entry.Message);

            ProjectInstaller.LogWindowsEvent("Only a message.", null, EventLogEntryType.Warning);
            Assert.Equal("Only a message.", Events().Last().Message);
        }

        [Fact]
        public void InstallRecordsStartsTheServiceAndTheTrayAndRemovesTheRunValue()
        {
            // The Run value is planted first so that its removal by the install can be observed.
            using (var run = Registry.LocalMachine.CreateSubKey(RunKey))
                run.SetValue("DataLoaderServiceTray", "tray");

            Assert.Equal(0, InstallUtil(""));
            // The first five lines come from the stub ServiceInstaller, and Reset and Actions
            // follow them. The last Status line, Running, is the one the stub reads as current.
            Assert.Equal(new[]
            {
                $"DisplayName={Expected.DisplayName}", $"Description={Expected.Description}", "StartType=Automatic", "Account=LocalSystem",
                "Status=Stopped", "Reset=0", "Actions=restart/30000/restart/30000/restart/30000", "Status=Running"
            }, File.ReadAllLines(Record));
            Assert.Single(Trays());
            using (var run = Registry.LocalMachine.OpenSubKey(RunKey))
                Assert.Null(run.GetValue("DataLoaderServiceTray"));
        }

        [Fact]
        public void UninstallStopsTheTrayAndRemovesTheService()
        {
            Assert.Equal(0, InstallUtil(""));
            Assert.Equal(0, InstallUtil("/u"));
            Assert.False(File.Exists(Record));
            Assert.Empty(Trays());
        }

        [Fact]
        public void FailedInstallLogsAndRollsBack()
        {
            var before = Events().Length;
            // Without the stubs folder on PATH, the recovery-options step fails. The stub's catch
            // then calls Rollback, which deletes the record, and returns 1.
            Assert.Equal(1, InstallUtil("", "/usr/bin:/bin"));
            Assert.False(File.Exists(Record));
            // Skipping the entries counted before keeps messages from earlier tests out of the
            // check.
            var messages = Events().Skip(before).Select(e => e.Message).ToArray();
            Assert.Contains(messages, m => m.StartsWith("Unable To Set DataLoaderService recovery options (AfterInstall)."));
            Assert.Contains(messages, m => m.StartsWith("Error during DataLoaderService installation (AfterInstall)."));
        }

        [Fact]
        public void UninstallWithNothingInstalledLogsAnError()
        {
            // No record exists here, and because this is an uninstall, the stub returns 1 without
            // calling Rollback.
            Assert.Equal(1, InstallUtil("/u"));
            Assert.StartsWith("Error during DataLoaderService uninstallation (BeforeUninstall).", Events().Last().Message);
        }
    }
}
