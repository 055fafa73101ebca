/*
 * Installer that, after installation, grants the built-in Users group Modify rights on every file
 * whose name starts with sadadconfig anywhere under the target directory. InitializeComponent
 * attaches the handler to AfterInstall, so the grant runs once the installer's own steps finish.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace AlreLix.PCPOS.Sadad.Core
{
    [RunInstaller(true)]
    public class CoreInstaller : Installer
    {
        private IContainer components;

        public CoreInstaller()
        {
            InitializeComponent();
        }
        public void CoreInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            // Any exception is caught and discarded. A failure on one file stops the remaining
            // files but is not propagated out of the handler.
            try
            {
                // The target directory comes from the install context parameters; if it is empty
                // or the folder does not exist, no file is touched.
                string customActionData = Context.Parameters["targetdir"];
                // One rule is built and added to each matching file's existing ACL, so the file's
                // other entries stay in place.
                FileSystemAccessRule fileSystemAccessRule = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                                                                                        FileSystemRights.Modify,
                                                                                        AccessControlType.Allow);
                if (!string.IsNullOrEmpty(customActionData) && Directory.Exists(customActionData))
                {
                    var files = Directory.GetFiles(customActionData, "sadadconfig*", SearchOption.AllDirectories);
                    foreach (var file in files)
                    {
                        var fileInfo = new FileInfo(file);
                        FileSecurity fileSecurity = fileInfo.GetAccessControl();
                        fileSecurity.AddAccessRule(fileSystemAccessRule);
                        fileInfo.SetAccessControl(fileSecurity);
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.AfterInstall += new InstallEventHandler(this.CoreInstaller_AfterInstall);
        }
    }
}
