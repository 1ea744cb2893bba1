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
                Assert.Equal("Email Id is required", app.MessageBoxTitle(() => app.EnterEmail("")));
                Assert.Equal("Invalid Email Id", app.MessageBoxTitle(() => app.EnterEmail("anna at lab")));
                Assert.True(app.Find<Panel>("panel7").Visible);
                Assert.Equal("", app.Controller.emailId);
            }
        }
    }
}
