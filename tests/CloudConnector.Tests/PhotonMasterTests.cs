/*
 * Tests the PhotonMaster test panel and PhotonMasterController. Send types a code into the panel,
 * runs it and returns whatever the result box then shows. The last test uses the controller alone
 * while App.Plug changes which devices are present.
 */
using PhotonMaster;
using System.Windows.Forms;
using Xunit;

namespace CloudConnector.Tests
{
    public class PhotonMasterTests
    {
        private static string Send(App app, string code)
        {
            app.Find<TextBox>("txtPMCommand").Text = code;
            app.Find<Button>("btnStartPMTesting").PerformClick();
            return app.Text("txtPMResult");
        }

        [Fact]
        public void TestPanelRunsCodesOnThePhotonMaster()
        {
            using (var app = new App("PhotonMaster"))
            {
                app.EnterEmail("anna@lab.example");
                app.MenuItem("testPMCommandsToolStripMenuItem").PerformClick();
                Assert.True(app.Find<Panel>("panel4").Visible);
                Assert.Equal("PM 2.1.0", Send(app, "08"));
                // Codes 02 and 03 must each answer True, and the value from 01 after 03 must
                // exceed the one taken after 02.
                Assert.Equal("True", Send(app, "02"));
                long cleared = long.Parse(Send(app, "01"));
                Assert.Equal("True", Send(app, "03"));
                Assert.True(long.Parse(Send(app, "01")) > cleared);
                Assert.InRange(int.Parse(Send(app, "00")), 1, 65535);
                Assert.Equal("Door is Closed!", Send(app, "4C"));

                // Cleared first, so the empty answer to FF cannot be the previous result left in
                // the box.
                app.Find<TextBox>("txtPMResult").Text = "";
                Assert.Equal("", Send(app, "FF"));
            }
        }

        [Fact]
        public void OpenDoorStopsCommandsAndIsReported()
        {
            using (var app = new App("PhotonMaster door open"))
            {
                app.MenuItem("testPMCommandsToolStripMenuItem").PerformClick();
                Assert.Equal("Door is Open!", Send(app, "4C"));
                // With the door open, code 01 must be refused with the connect-or-close message.
                Assert.Equal("Please connect the PM or close the door.", Send(app, "01"));
            }
        }

        [Fact]
        public void ReadingWithoutTheInstrumentGivesMinusOne()
        {
            // With no device, readRLU and getPhotonCount give -1 and the door counts as open. The
            // same controller must see the PhotonMaster once it is plugged, with no new instance.
            App.Plug();
            var controller = new PhotonMasterController();
            Assert.False(controller.isConnected);
            Assert.Equal(-1, controller.readRLU());
            Assert.True(controller.isDoorOpen());

            App.Plug("PhotonMaster");
            Assert.True(controller.readRLU() > 0);
            App.Plug();
            Assert.Equal(-1, controller.getPhotonCount());
        }
    }
}
