/*
 * Builds a fixed-layout window around one backup controller. The text box shows the stored backup
 * folder and writes every edit straight back to the settings. The button runs the controller's
 * backup and reports progress and the outcome in the status label.
 */
using System;
using System.Windows.Forms;

namespace Container {
    /// <summary>
    /// The backup folder, a "Backup now" button and a status line.
    /// </summary>
    class MainForm : Form {
        readonly BackupControllerBase backupController;
        readonly TextBox backupFolderTextBox = new TextBox { Left = 110, Top = 12, Width = 300 };
        readonly Button backupButton = new Button { Text = "Backup now", Left = 12, Top = 44, Width = 100 };
        readonly Label statusLabel = new Label { Left = 12, Top = 80, Width = 400, Height = 60 };

        public MainForm(Info info) {
            backupController = info.BackupController;
            Text = info.MainFormText;
            Width = 440;
            Height = 190;
            // GetProp gives null when no folder was ever stored, so ?? shows an empty box instead.
            backupFolderTextBox.Text = backupController.settingsModel.BackupDestination ?? String.Empty;
            // Each keystroke rewrites config.xml through SetProp, so the stored folder always
            // matches the box.
            backupFolderTextBox.TextChanged += (o, e) => backupController.settingsModel.BackupDestination = backupFolderTextBox.Text;
            backupButton.Click += BackupButton_Click;
            Controls.Add(new Label { Text = "Backup folder:", Left = 12, Top = 15, Width = 95 });
            Controls.AddRange(new Control[] { backupFolderTextBox, backupButton, statusLabel });
        }

        /// <summary>
        /// The button stays disabled across the await so a second backup can't start while one
        /// runs. The catch shows any failure in the label instead of letting it escape this async
        /// void handler, and the button is re-enabled either way.
        /// </summary>
        async void BackupButton_Click(object sender, EventArgs e) {
            backupButton.Enabled = false;
            statusLabel.Text = "Backup running...";
            try {
                await backupController.MakeBackupAsync();
                statusLabel.Text = "Backup finished at " + DateTime.Now;
            } catch (Exception ex) {
                statusLabel.Text = "Backup failed: " + ex.Message;
            }
            backupButton.Enabled = true;
        }
    }
}
