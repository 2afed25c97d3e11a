using System.Threading.Tasks;

namespace Container {
    /// <summary>
    /// What the main window runs: a backup into the folder that settingsModel keeps.
    /// </summary>
    public abstract class BackupControllerBase {
        protected BackupExceptionDetector customExceptionDetector;
        protected internal SettingsModel settingsModel = new SettingsModel();

        protected BackupControllerBase(BackupExceptionDetector customExceptionDetector) {
            this.customExceptionDetector = customExceptionDetector;
        }

        public abstract Task MakeBackupAsync();

        public abstract string GetOldestBackupFile();
    }

    /// <summary>
    /// Handed to a backup controller by its program; BeldaRo passes none.
    /// </summary>
    public class BackupExceptionDetector {
    }

    public class SettingsModel {
        public string BackupDestination {
            get { return ConfigProvider.Instance.GetProp("BackupDestination"); }
            set { ConfigProvider.Instance.SetProp("BackupDestination", value); }
        }
    }
}
