/*
 * Tests start-up and the everyday controls of the form. These are the panels and status labels
 * shown at start, the email check, the user update menu, the debug logging box, closing to the
 * tray and exiting, and the labels and service as devices come and go. App is given the same
 * device names that App.Plug takes later.
 */
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace CloudConnector.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsOverviewEmailPanelAndStatuses()
        {
            using (var app = new App("PhotonMaster"))
            {
                Assert.True(app.Find<Panel>("panel1").Visible);
                Assert.True(app.Find<Panel>("panel7").Visible);
                Assert.False(app.Find<Panel>("panel2").Visible);
                Assert.Equal("Version: 3.0.14", app.Text("lblVersion"));
                App.WaitFor(() => app.Text("lblPMStatus") == "PhotonMaster Status: Connected");
                App.WaitFor(() => app.Text("lblPBMStatus") == "PBM Status: Not Connected");
                // With no URL connected yet, the connection label must reach Connecting... rather
                // than Connected.
                App.WaitFor(() => app.Text("lblConnectionStatus") == "Connection Status: Connecting...");
            }
        }

        [Fact]
        public void ValidEmailIsKeptAndShown()
        {
            using (var app = new App())
            {
                app.EnterEmail("anna@lab.example");
                Assert.Equal("anna@lab.example", app.Controller.emailId);
                Assert.Equal("User: anna@lab.example", app.Text("lblUserName"));
                Assert.False(app.Find<Panel>("panel7").Visible);
            }
        }

        [Fact]
        public void EmptyOrInvalidEmailShowsErrorAndKeepsPanel()
        {
            using (var app = new App())
            {
                // An empty and a malformed email must each raise a message box with its own title,
                // store nothing and keep the email panel shown.
                Assert.Equal("Email Id is required", app.MessageBoxTitle(() => app.EnterEmail("")));
                Assert.Equal("Invalid Email Id", app.MessageBoxTitle(() => app.EnterEmail("anna at lab")));
                Assert.True(app.Find<Panel>("panel7").Visible);
                Assert.Equal("", app.Controller.emailId);
            }
        }

        [Fact]
        public void UpdateUserShowsEmailPanelAndRestartsService()
        {
            using (var app = new App())
            {
                app.EnterEmail("anna@lab.example");
                app.MenuItem("updateUserToolStripMenuItem").PerformClick();
                Assert.True(app.Find<Panel>("panel7").Visible);
                // Updating the user shows the email panel again but must leave the service
                // running.
                Assert.True(app.Controller.isRunning);
            }
        }

        [Fact]
        public void DebugLoggingBoxSwitchesLogLevel()
        {
            using (var app = new App())
            {
                var box = app.Find<CheckBox>("chkLoggingDebug");
                // Unchecking sets the log4net root level to Info and checking sets it to Debug.
                // Setting false first makes the later true a real change.
                box.Checked = false;
                Assert.Equal(Level.Info, ((Hierarchy)LogManager.GetRepository()).Root.Level);
                box.Checked = true;
                Assert.Equal(Level.Debug, ((Hierarchy)LogManager.GetRepository()).Root.Level);
            }
        }

        [Fact]
        public void CloseMinimisesTrayRestoresAndExitQuits()
        {
            using (var app = new App("PhotonMaster"))
            {
                // Closing must not dispose the form.
                app.Form.Close();
                App.Pump(200);
                Assert.False(app.Form.IsDisposed);

                // The tray icon's private left-click handler is invoked by reflection with one
                // left click, and must bring the window back to Normal.
                typeof(MainForm).GetMethod("CCNotifyIcon_MouseClick", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(app.Form, new object[] { app.Form.CCNotifyIcon, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
                Assert.Equal(FormWindowState.Normal, app.Form.WindowState);

                app.TrayMenu("settings");
                Assert.True(app.Find<Panel>("panel2").Visible);
                app.TrayMenu("openCloudConnector");
                Assert.True(app.Find<Panel>("panel1").Visible);

                var service = app.Controller;
                // The service is started just before Exit, so the test sees Exit stop a running
                // service as well as dispose the form.
                service.OnStart();
                app.TrayMenu("exit");
                Assert.False(service.isRunning);
                Assert.True(app.Form.IsDisposed);
            }
        }

        [Fact]
        public void PluggingDevicesUpdatesStatusesAndService()
        {
            using (var cloud = new Cloud())
            using (var app = new App())
            {
                app.EnterEmail("anna@lab.example");
                app.Connect(cloud.Url);
                App.WaitFor(() => app.Text("lblConnectionStatus") == "Connection Status: Connected");
                Assert.Equal("PhotonMaster Status: Not Connected", app.Text("lblPMStatus"));
                // The PBM label follows the module. The service follows the PhotonMaster: it must
                // run while the PhotonMaster is plugged and stop once it is unplugged.
                App.Plug("ATmega32U2");
                App.WaitFor(() => app.Text("lblPBMStatus") == "PBM Status: Connected");
                App.Plug();
                App.WaitFor(() => app.Text("lblPBMStatus") == "PBM Status: Not Connected");

                App.Plug("PhotonMaster");
                App.WaitFor(() => app.Text("lblPMStatus") == "PhotonMaster Status: Connected" && app.Controller.isRunning);
                App.Plug();
                App.WaitFor(() => app.Text("lblPMStatus") == "PhotonMaster Status: Not Connected" && !app.Controller.isRunning);
            }
        }
    }
}
