// Stand-in for the framework's installer classes, which Mono leaves empty.
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace System.Configuration.Install
{
    public delegate void InstallEventHandler(object sender, InstallEventArgs e);

    public class InstallEventArgs : EventArgs
    {
    }

    public class InstallerCollection : Collection<Installer>
    {
        private readonly Installer owner;

        internal InstallerCollection(Installer owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Only AddRange sets Parent here, while the framework's collection sets it on every Add or
        /// Insert.
        /// </summary>
        public void AddRange(Installer[] value)
        {
            foreach (var installer in value)
            {
                installer.Parent = owner;
                Add(installer);
            }
        }
    }

    public class Installer : Component
    {
        public Installer()
        {
            Installers = new InstallerCollection(this);
        }

        public InstallerCollection Installers { get; }

        public Installer Parent { get; set; }

        public event InstallEventHandler AfterInstall;

        public event InstallEventHandler BeforeUninstall;

        public virtual void Install(IDictionary stateSaver)
        {
            foreach (var installer in Installers)
                installer.Install(stateSaver);
            AfterInstall?.Invoke(this, new InstallEventArgs());
        }

        public virtual void Uninstall(IDictionary savedState)
        {
            BeforeUninstall?.Invoke(this, new InstallEventArgs());
            // Children are uninstalled first to last here, whereas the framework's Installer walks
            // them last to first.
            foreach (var installer in Installers)
                installer.Uninstall(savedState);
        }

        public virtual void Rollback(IDictionary savedState)
        {
            foreach (var installer in Installers)
                installer.Rollback(savedState);
        }
    }
}
