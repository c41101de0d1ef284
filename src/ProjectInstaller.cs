/*
 * Registers the program as an automatically starting Windows service under the LocalSystem
 * account, with a different service name for 64-bit and 32-bit processes. After install, it sets
 * the service's restart-on-failure options, starts the service, launches the tray program, applies
 * registry permissions and deletes the tray's Run entry. Before uninstall, it stops the service
 * and kills the tray. Failures are written to the Application event log and then rethrown, so the
 * installer rolls the whole operation back.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using System.ServiceProcess;

namespace DataLoaderService
{
	/// <summary>
	/// RunInstaller(true) lets installer tooling such as InstallUtil find and run this class when
	/// the assembly is installed or uninstalled.
	/// </summary>
	[RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller ServiceProcessInstaller1;
        private ServiceInstaller ServiceInstaller1;

        public ProjectInstaller()
        {
            this.InitializeComponent();
        }

        [DebuggerNonUserCode]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components != null)
                    components.Dispose();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Every later lookup uses ServiceInstaller1.ServiceName, so the name chosen here by
        /// process bitness must match the name the service runs under.
        /// </summary>
        [DebuggerStepThrough]
        private void InitializeComponent()
        {
            ServiceProcessInstaller1 = new ServiceProcessInstaller();
            ServiceInstaller1 = new ServiceInstaller();
            ServiceProcessInstaller1.AfterInstall += ServiceProcessInstaller1_AfterInstall;
            ServiceInstaller1.AfterInstall += ServiceInstaller1_AfterInstall;
            ServiceInstaller1.BeforeUninstall += ServiceInstaller1_BeforeUninstall;

            ServiceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            ServiceProcessInstaller1.Password = null;
            ServiceProcessInstaller1.Username = null;

            ServiceInstaller1.Description = "DataLoader Service receives requests from TalvoLio to load data on a TalvoLio's user behalf";
            ServiceInstaller1.DisplayName = "TalvoLio DataLoader";
            if (Environment.Is64BitProcess)
                ServiceInstaller1.ServiceName = "DataLoaderService64";
            else
                ServiceInstaller1.ServiceName = "DataLoaderService";
            ServiceInstaller1.StartType = ServiceStartMode.Automatic;

            Installers.AddRange(new Installer[] { ServiceProcessInstaller1, ServiceInstaller1 });
        }

        /// <summary>
        /// The steps run in a fixed order. If sc fails, the error is only logged. A failure in any
        /// later step, except deleting the Run value, reaches the outer catch and is rethrown.
        /// </summary>
        private void ServiceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
            try
            {
                try
                {
                    // Modify the configuration so that the service would restart even if it fails
                    // sc failure "SERVICE_NAME" reset=0 actions=restart/30000/restart/30000/restart/30000
                    using (var p = new Process())
                    {
                        p.StartInfo.FileName = "sc";
                        p.StartInfo.CreateNoWindow = true;
                        p.StartInfo.Arguments = $"failure \"{ServiceInstaller1.ServiceName}\" reset=0 actions=restart/30000/restart/30000/restart/30000";
                        p.Start();
                        // Waiting for sc means the failure actions are in place before the service
                        // starts. The sc exit code is not read, so an error that sc reports itself
                        // never reaches the catch.
                        p.WaitForExit();
                    }
                }
                catch (Exception ex)
                {
                    LogWindowsEvent("Unable To Set DataLoaderService recovery options (AfterInstall).", ex, EventLogEntryType.Error);
                }

                // Starts the service
                using (var service = new ServiceController(ServiceInstaller1.ServiceName))
                {
                    // Start only sends the start request and returns without waiting for the
                    // service to reach Running.
                    service.Start();
                }

                // Starts DataLoaderServiceTray.exe
                Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                // The working directory is set first because the started process inherits it.
                // Process.Start can return null, so the null-conditional Dispose releases only
                // this handle and leaves the tray running.
                Process.Start(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\DataLoaderServiceTray.exe")?.Dispose();

                // Start process to adjust registry permissions
                using (var regini = new Process()
                {
                    StartInfo =
                    {
                        FileName = "regini",
                        Arguments = "\"" + Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\ModifyRegistryPermissions.txt\"",
                        CreateNoWindow = true
                    }
                })
                {
                    // regini is not waited on. Disposing only frees the handle, so installation
                    // can finish before the permissions file has been applied.
                    regini.Start();
                }

                //Removes Registry key HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Run\DataLoaderServiceTray
                try
                {
                    string registryKeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
                    // OpenSubKey returns null when the key is absent, and the null-conditional
                    // call then skips the delete.
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryKeyPath, true))
                    {
	                    
                        key?.DeleteValue("DataLoaderServiceTray");
                    }
                }
                catch (Exception ex)
                {
                    // This can fail if the value doesnt exist. Not a problem
                }
            }
            catch (Exception ex)
            {
                LogWindowsEvent($"Error during DataLoaderService installation (AfterInstall).", ex, EventLogEntryType.Error);
                // Installation error will cause the whole installation to roll back
                throw;
            }
        }

        /// <summary>
        /// Runs while the service is still registered, so it can be stopped before removal. A
        /// Stopped service is left alone, and Stop does not wait for the stop to finish.
        /// </summary>
        private void ServiceInstaller1_BeforeUninstall(object sender, InstallEventArgs e)
        {
            try
            {
                // Stop the service
                using (var service = new ServiceController(ServiceInstaller1.ServiceName))
                {
                    if (service.Status != ServiceControllerStatus.Stopped)
                        service.Stop();
                }

                // Kill the tray if opened
                var trayProcess = Process.GetProcessesByName("DataLoaderServiceTray").FirstOrDefault();
                // Only the first process with that name is killed. Any other instances keep
                // running.
                trayProcess?.Kill();
            }
            catch (Exception ex)
            {
                LogWindowsEvent($"Error during DataLoaderService uninstallation (BeforeUninstall).", ex, EventLogEntryType.Error);
                // Uninstallation error will cause the whole uninstallation to roll back
                throw;
            }
        }


        /// <summary>
        /// Swallows all of its own errors so that a logging failure never replaces the exception
        /// the caller is about to rethrow. The source name gets a 64-bit suffix, so each build logs
        /// under its own source.
        /// </summary>
        public static void LogWindowsEvent(string pMessage, Exception pException, 
            EventLogEntryType pSeverity)
        {
            try
			{
                // Create a new source for the log if it doesnt already exist
                string source_name = "TalvoLio DataLoader";
                if (Environment.Is64BitProcess)
                    source_name += " (64-bit)";

                // A missing source is created in the Application log before the first entry is
                // written.
                if (EventLog.SourceExists(source_name) == false)
                    EventLog.CreateEventSource(source_name, "Application");
                
                var msg = pMessage;

                if (pException != null) 
                    msg += $"\r\n\r\n{ GetFullExceptionErrorMessageString( pException )}";

                EventLog.WriteEntry(source_name, msg, pSeverity);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Walks the InnerException chain. For an exception with one inner exception, the result
        /// holds two blocks, each made of ToString, its Data entries as "- 'key': 'value'" lines,
        /// and a blank line.
        /// </summary>
        private static string GetFullExceptionErrorMessageString(Exception pException)
        {
            var msg = string.Empty;

            while (pException != null)
            {
                msg += pException + "\r\n";
                if (pException.Data != null)
                {
                    var exceptionDataEnumerator = pException.Data.GetEnumerator();
                    while (exceptionDataEnumerator.MoveNext())
                    {
                        msg += $"- '{exceptionDataEnumerator.Key}': '{exceptionDataEnumerator.Value}'\r\n";
                    }
                }

                msg += "\r\n";
                pException = pException.InnerException;
            }

            return msg;
        }
        
        private void ServiceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
        }
    }
}
