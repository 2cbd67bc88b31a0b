/*
 * Registers the service with Windows at install time. It runs as LocalSystem under the name read
 * from ServiceInstanceName in the service executable's own config file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Core.FolderAction.WinService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller FolderActionWinServiceProcessInstaller;
        private ServiceInstaller FolderActionWinServiceInstaller;

        private IContainer components = null;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Load a  value from the windows service exe's .config file.
        /// </summary>
        /// <param name="key">The key to look up.</param>
        private string GetConfigurationValue(string key)
        {
            // Opens the config file of the service executable itself. During installation the
            // running process is the installer host, whose own AppSettings would not hold these
            // keys.
            Assembly currentAssembly = Assembly.GetAssembly(typeof(ProjectInstaller));
            System.Configuration.Configuration configuration = System.Configuration.ConfigurationManager.OpenExeConfiguration(currentAssembly.Location);

            if (configuration.AppSettings.Settings[key] != null)
            {
                return configuration.AppSettings.Settings[key].Value;
            }

            // A missing key throws, which makes the installation fail.
            throw new IndexOutOfRangeException("Settings collection does not contain the requested key: " + key);
        }

        private void FolderActionWinServiceProcessInstaller_AfterInstall(object sender, InstallEventArgs e)
        {

        }

        private void FolderActionWinServiceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Both the display name and the service name come from the same setting, so
        /// ServiceInstanceName must be present before installing.
        /// </summary>
        private void InitializeComponent()
        {
            this.FolderActionWinServiceInstaller = new ServiceInstaller();
            this.FolderActionWinServiceProcessInstaller = new ServiceProcessInstaller();
            this.FolderActionWinServiceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.FolderActionWinServiceProcessInstaller.Password = null;
            this.FolderActionWinServiceProcessInstaller.Username = null;
            this.FolderActionWinServiceProcessInstaller.AfterInstall += new InstallEventHandler(this.FolderActionWinServiceProcessInstaller_AfterInstall);
            this.FolderActionWinServiceInstaller.DisplayName = GetConfigurationValue("ServiceInstanceName");
            this.FolderActionWinServiceInstaller.ServiceName = GetConfigurationValue("ServiceInstanceName");
            this.FolderActionWinServiceInstaller.AfterInstall += new InstallEventHandler(this.FolderActionWinServiceInstaller_AfterInstall);
            this.Installers.AddRange(new Installer[] {
                this.FolderActionWinServiceInstaller,
                this.FolderActionWinServiceProcessInstaller});
        }
    }
}
