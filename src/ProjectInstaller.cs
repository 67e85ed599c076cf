/*
 * Registers TerminalService with installer tools, which find this class through RunInstaller, to
 * run as LocalSystem and start automatically, then prompts for a restart once installation ends.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Windows.Forms;

namespace TerminalService
{
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private IContainer components;
        private ServiceProcessInstaller TerminalServiceProcessInstaller;
        private ServiceInstaller TerminalServiceInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// DefaultDesktopOnly shows the box on the active desktop, even when the installer runs
        /// without an interactive window.
        /// </summary>
        protected override void OnAfterInstall(IDictionary id)
        {
            base.OnAfterInstall(id);
            String msg = "Please restart your computer to finish the installation!";
            String caption = "Complete installation";
            MessageBox.Show(msg, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// The process installer sets the account and the service installer sets the name and start
        /// mode; both are added as child installers.
        /// </summary>
        private void InitializeComponent()
        {
            this.TerminalServiceProcessInstaller = new ServiceProcessInstaller();
            this.TerminalServiceInstaller = new ServiceInstaller();
            // 
            // TerminalServiceProcessInstaller
            // 
            this.TerminalServiceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.TerminalServiceProcessInstaller.Password = null;
            this.TerminalServiceProcessInstaller.Username = null;
            // 
            // TerminalServiceInstaller
            // 
            this.TerminalServiceInstaller.ServiceName = "TerminalService";
            this.TerminalServiceInstaller.StartType = ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.TerminalServiceProcessInstaller,
            this.TerminalServiceInstaller});
        }

        #endregion
    }
}
