/*
 * Entry point that hands control to ProgramRunner. Before Run, it subscribes to InitInfoRequired,
 * whose handler supplies a new BackupController, the command-line args and the product's captions
 * and links for the runner to use. Any exception escaping this code is logged three times, as
 * message, stack trace and full text, and Main then returns without rethrowing.
 */
using Container;
using System;
using System.Windows.Forms;
using Utils;

namespace BeldaRo {
    static class Program {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            try {
                var programRunner = new ProgramRunner();
                int appCode = 4;

                string deployUrl = "https://www.obladex.example/deploy/beldaro";
                string BACKUPTOCLOUDURL = "https://www.obladex.example/0802";
                string GUID = "00000000-0000-0000-0000-000000000000";
                string APPNAME = "BeldaRo";
                string PRODUCTURL = "https://www.obladex.example/products/beldaro/";
                string BUYNOWURL = "https://www.obladex.example/426f";
                string CONTACTSUPPORTURL = "https://www.obladex.example/4848";
                string PROVIDEFEEDBACKURL = "https://www.obladex.example/88e2";
                string KNOWLEDGEBASEURL = "https://www.obladex.example/d4ef";

                // Reading Instance creates the config singleton before the runner starts.
                var config = BeldaRoConfigProvider.Instance;

                programRunner.InitInfoRequired += (o, e) => {
                    // A new BackupController, with no custom exception detector, is built each
                    // time the event is raised.
                    BackupController backupController = new BackupController(null);
                    e.Info.BackupController = backupController;
                    e.Info.Args = args;
                    e.Info.BalloonTitle = APPNAME;
                    e.Info.BalloonStillRunningText = APPNAME + " is still running!";

                    e.Info.AboutWebsiteCaption = "www.obladex.example";
                    e.Info.UpdateVersionLink = PRODUCTURL;
                    e.Info.AboutWebsiteLink = "www.obladex.example";
                    e.Info.MainFormText = APPNAME;
                    e.Info.CopyrightText = APPNAME + " © Obladex";
                    e.Info.LicenseExpiredActionMessage = "Backup is not performed";
                    e.Info.BuyLink = BUYNOWURL;
                    e.Info.ContactSupportLink = CONTACTSUPPORTURL;
                    e.Info.GiveFeedbackLink = PROVIDEFEEDBACKURL;
                    e.Info.DeployUrl = deployUrl;
                    e.Info.AppId = GUID;
                    e.Info.AppCode = appCode;
                    e.Info.OnlineKBLink = KNOWLEDGEBASEURL;
                    e.Info.CustomSettingsControl = null;
                    e.Info.CustomBackupSettingsGroupBoxName = String.Empty;
                    e.Info.BackupToCloudLink = BACKUPTOCLOUDURL;
                };

                programRunner.Run();
            } catch (Exception ex) {
                Logger.Error("Main exception: {0}", ex.Message);
                Logger.Error("Main exception: {0}", ex.StackTrace);
                Logger.Error("Main exception: {0}", ex.ToString());
            }
        }
    }
}
