// Stand-in for Windows' InstallUtil: `InstallUtil [/u] ASSEMBLY` runs the assembly's [RunInstaller(true)] installers.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

namespace InstallUtil
{
    /// <summary>
    /// Installs are never followed by Commit here, unlike InstallUtil's transacted install, which
    /// commits once every installer succeeds.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var uninstall = args[0] == "/u";
            var types = Assembly.LoadFrom(args.Last()).GetTypes();
            foreach (var type in types.Where(t => t.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller == true))
            {
                var installer = (Installer)Activator.CreateInstance(type);
                var state = new Hashtable();
                try
                {
                    if (uninstall)
                        installer.Uninstall(state);
                    else
                        installer.Install(state);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    if (!uninstall)
                        installer.Rollback(state);
                    return 1;
                }
            }
            return 0;
        }
    }
}
