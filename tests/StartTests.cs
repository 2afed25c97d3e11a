/*
 * Runs the real program and its settings store inside the test process. The first test invokes the
 * program's entry point on an STA thread, as WinForms requires, and polls up to 20 seconds for an
 * open form. It reads the form's title and closes it through Invoke on the form's own thread, then
 * expects the program to end within 10 seconds. The second test writes settings through the shared
 * instance and reads them back from a new instance, which loads config.xml afresh.
 */
using Container;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BeldaRo.Tests {
    public class StartTests {
        [Fact]
        public void Main_OpensTheMainWindowTitledBeldaRo() {
            var program = new Thread(() => typeof(BackupController).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
            program.SetApartmentState(ApartmentState.STA);
            program.Start();

            Form mainForm = null;
            for (int i = 0; i < 200 && mainForm == null; i++) {
                Thread.Sleep(100);
                mainForm = Application.OpenForms.Cast<Form>().FirstOrDefault();
            }

            Assert.NotNull(mainForm);
            Assert.Equal("BeldaRo", (string)mainForm.Invoke(new System.Func<string>(() => mainForm.Text)));
            mainForm.Invoke(new MethodInvoker(mainForm.Close));
            Assert.True(program.Join(10000));
        }

        [Fact]
        public void Settings_SurviveARestart_AndAnEmptyIdListIsUnset() {
            BeldaRoConfigProvider.Instance.NewestMessageId = "m007";
            BeldaRoConfigProvider.Instance.LatestDownloadedMessageIds = new List<string> { "m005", "m006" };
            new SettingsModel().BackupDestination = "backups";

            var restarted = new BeldaRoConfigProvider();
            Assert.Equal("m007", restarted.NewestMessageId);
            Assert.Equal(new[] { "m005", "m006" }, restarted.LatestDownloadedMessageIds);
            Assert.Equal("backups", restarted.GetProp("BackupDestination"));

            restarted.LatestDownloadedMessageIds = new List<string>();
            // Saving an empty list through one instance is expected to leave the list unset when
            // checked through the singleton, which reads the same file.
            Assert.False(BeldaRoConfigProvider.Instance.LatestDownloadedMessageIds_IsSet());
        }
    }
}
