/*
 * Starts a program's window. Run raises InitInfoRequired with a fresh Info for its subscribers to
 * fill in, then builds the main window from that Info. It then runs the message loop until the
 * window closes. Handlers must be attached before Run. With none attached, BackupController stays
 * null, and MainForm's constructor dereferences it at once.
 */
using System;
using System.Windows.Forms;

namespace Container {
    /// <summary>
    /// Asks its program for the Info through InitInfoRequired, then runs the main window.
    /// </summary>
    public class ProgramRunner {
        public event EventHandler<InitInfoEventArgs> InitInfoRequired;

        public void Run() {
            var e = new InitInfoEventArgs();
            // Handlers run synchronously here, so everything they set on e.Info is in place before
            // the window is built.
            InitInfoRequired?.Invoke(this, e);
            Application.EnableVisualStyles();
            // Application.Run blocks until this form closes.
            Application.Run(new MainForm(e.Info));
        }
    }

    public class InitInfoEventArgs : EventArgs {
        /// <summary>
        /// Created together with the args and read-only, so every handler fills in the same Info
        /// rather than replacing it.
        /// </summary>
        public Info Info { get; } = new Info();
    }

    /// <summary>
    /// What a program tells its runner. The runner reads BackupController and MainFormText.
    /// </summary>
    public class Info {
        public BackupControllerBase BackupController { get; set; }
        public string[] Args { get; set; }
        public string BalloonTitle { get; set; }
        public string BalloonStillRunningText { get; set; }
        public string AboutWebsiteCaption { get; set; }
        public string UpdateVersionLink { get; set; }
        public string AboutWebsiteLink { get; set; }
        public string MainFormText { get; set; }
        public string CopyrightText { get; set; }
        public string LicenseExpiredActionMessage { get; set; }
        public string BuyLink { get; set; }
        public string ContactSupportLink { get; set; }
        public string GiveFeedbackLink { get; set; }
        public string DeployUrl { get; set; }
        public string AppId { get; set; }
        public int AppCode { get; set; }
        public string OnlineKBLink { get; set; }
        public Control CustomSettingsControl { get; set; }
        public string CustomBackupSettingsGroupBoxName { get; set; }
        public string BackupToCloudLink { get; set; }
    }
}
