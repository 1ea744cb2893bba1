/*
 * Tests the form's PBM side: typed commands, export of the module's records to CSV, and restarting
 * or flashing a module in DFU mode. Module replies are passed straight to
 * MainForm.OnSerialDataReceived by Reply, so no port is involved. What the DFU steps did is read
 * back from the device list at App.Devices with Devices.
 */
using BusinessClasses;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using WebServiceController;
using Xunit;

namespace CloudConnector.Tests
{
    public class PBMTests
    {
        /// <summary>
        /// Passes one reply to the form as if it came from the module, then runs App.Pump(100)
        /// before the test looks at the form.
        /// </summary>
        private static void Reply(App app, LccCommandEventArgs reply)
        {
            app.Form.OnSerialDataReceived(null, reply);
            App.Pump(100);
        }

        /// <summary>
        /// Builds a 32-byte record. Bytes 0 to 6 hold ASCII 05S and the number as four upper-case
        /// hex digits, and byte 8 holds the type. From byte 11 come the value right-aligned in
        /// eight characters, the 12-character date and a carriage return, ending exactly at byte
        /// 31. Bytes 7, 9 and 10 stay zero. For example, Record(2, 0x18, "1100", d) puts "05S0002"
        /// first and "    1100" from byte 11. A longer value or date overruns the array and CopyTo
        /// throws.
        /// </summary>
        private static byte[] Record(int number, byte type, string value, string date)
        {
            byte[] record = new byte[32];
            Encoding.ASCII.GetBytes("05S" + number.ToString("X4")).CopyTo(record, 0);
            record[8] = type;
            Encoding.ASCII.GetBytes(value.PadLeft(8) + date + "\r").CopyTo(record, 11);
            return record;
        }

        /// <summary>
        /// What the export menu does once its save dialog has given a file name.
        /// </summary>
        private static void StartExport(App app, string csv)
        {
            // Sets the private field by reflection, so a renamed field fails here. It then types
            // 04UB9 into the PBM command box; the export proceeds on the replies fed afterwards.
            typeof(MainForm).GetField("exportFileName", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(app.Form, csv);
            app.Find<TextBox>("txtPMBCommand").Text = "04UB9";
        }

        private static string[] Devices()
        {
            return File.ReadAllLines(App.Devices);
        }

        [Fact]
        public void TypedCommandNeedsModuleAndShowsItsReply()
        {
            using (var app = new App())
            {
                // With no module reply yet, running a typed command must show the reconnect
                // message.
                app.MenuItem("testPBMCommandsToolStripMenuItem").PerformClick();
                app.Find<TextBox>("txtPMBCommand").Text = "04CA7";
                app.Find<Button>("btnStartPBMTesting").PerformClick();
                Assert.Equal("Please reconnect the PBM.", app.Text("txtResult"));

                // A reply arriving later must appear in the result box and leave the export status
                // at Not Started.
                Reply(app, new LccCommandEventArgs("05C2.D21\r"));
                Assert.Contains("05C2.D21", app.Text("txtResult"));
                Assert.Equal("Export Status: Not Started", app.Text("lblExportStatus"));
            }
        }

        [Fact]
        public void ExportWritesRecordsWithInhibPercent()
        {
            string csv = Path.Combine(App.Folder, "export.csv");
            File.Delete(csv);
            using (var app = new App())
            {
                app.EnterEmail("anna@lab.example");
                StartExport(app, csv);

                // A record of a type the program does not know ends the export with an error.
                Reply(app, new LccCommandEventArgs("05U0000C\r"));
                Reply(app, new LccCommandEventArgs(Record(0, 0x77, "5", "261214095000")));
                Assert.Equal("Export Status: Error", app.Text("lblExportStatus"));
                Assert.False(File.Exists(csv));

                StartExport(app, csv);
                // After the 05U0003C reply, no file may exist until record 3 has arrived, so
                // records 0 to 2 alone are not enough.
                Reply(app, new LccCommandEventArgs("05U0003C\r"));
                Reply(app, new LccCommandEventArgs(Record(0, 0x03, "1234", "261214093000")));
                Reply(app, new LccCommandEventArgs(Record(1, 0x0E, "100", "261214094000")));
                Reply(app, new LccCommandEventArgs(Record(2, 0x18, "1100", "261214094100")));
                Assert.False(File.Exists(csv));
                Reply(app, new LccCommandEventArgs(Record(3, 0x04, "600", "261214094200")));

                // The file holds the header and two rows. One row is for the type 0x03 record,
                // with 1234 as Normal RLU. The other joins the 0x0E, 0x18 and 0x04 records as Bact
                // Tox Blank 100, Ref 1100 and Measurement 600, with INHIB % 50.0.
                string[] lines = File.ReadAllLines(csv);
                Assert.Equal("Date,Normal RLU,Bact Tox Blank,Bact Tox Ref,Bact Tox Measurement,Bact Tox INHIB %,Chemi Tox Blank,Chemi Tox Ref,Chemi Tox Measurement,Chemi Tox INHIB %", lines[0]);
                Assert.Equal(3, lines.Length);
                Assert.Contains(lines, l => l.Contains(",1234,,,,,,,,"));
                Assert.Contains(lines, l => l.Contains(",,100,1100,600,50.0,,,,"));
            }
        }

        [Fact]
        public void ResetPBMLaunchesModuleAndRestartsService()
        {
            using (var app = new App("ATmega32U2"))
            {
                // With only a firmware-holding module in DFU mode listed, this menu item must
                // launch it, which removes its line, and leave the service running.
                app.MenuItem("toolStripMenuItem3").PerformClick();
                App.WaitFor(() => !Devices().Any());
                Assert.True(app.Controller.isRunning);
            }
        }

        [Fact]
        public void RestartIsEnabledInDFUModeAndLaunchesModule()
        {
            using (var app = new App())
            {
                app.MenuItem("settingsToolStripMenuItem").PerformClick();
                // Without a module in DFU mode the restart button must be disabled. With one
                // listed it is enabled, and restarting must launch the module, leaving only the
                // PhotonMaster line.
                Assert.False(app.Find<Button>("btnRestart").Enabled);
            }
            using (var app = new App("PhotonMaster", "ATmega32U2"))
            {
                app.MenuItem("settingsToolStripMenuItem").PerformClick();
                Assert.True(app.Find<Button>("btnRestart").Enabled);
                app.Find<Button>("btnRestart").PerformClick();
                App.WaitFor(() => Devices().SequenceEqual(new[] { "PhotonMaster" }));
            }
        }

        [Fact]
        public void ModuleInDFUModeIsFlashedWithCachedFirmware()
        {
            using (var app = new App("ATmega32U2 no firmware"))
            {
                File.WriteAllText(App.CachedData + Config.PBMHexFileName, string.Concat(Enumerable.Repeat(":100000000C9434000C9451000C9451000C94510049\r\n", 10)));
                App.WaitFor(() => app.Text("lblPBMStatus") == "PBM Status: Connected");
                app.MenuItem("checkUpdateForPBMToolStripMenuItem").PerformClick();
                // The PBM update check must find the module possibly in DFU mode and show panel6
                // to ask for confirmation.
                App.WaitFor(() => app.Text("lblPBMUpdateTitle") == "PBM Possibly in DFU Mode");
                Assert.True(app.Find<Panel>("panel6").Visible);

                app.Find<Button>("btnPBMYes").PerformClick();
                App.WaitFor(() => !Devices().Any());
                // With no reply from the module, its ID (named in the firmware event log) is empty.
                Assert.Equal("", ((PhotonMasterBluetoothModule.PBMController)app.Field("pbmController")).executeGetPBMID());
            }
        }

        [Fact]
        public void NewestFirmwareIsChosen()
        {
            using (var cloud = new Cloud())
            {
                var controller = new CommandController(new Form()) { WebserviceURL = cloud.Url };
                // Three active PBM versions and a newer inactive 3.2A are stored. The choice must
                // be 3.1B, so it must outrank 2.C and 2.D, and an inactive record must be skipped.
                foreach (string version in new[] { "2.C", "3.1B", "2.D" })
                {
                    controller.setAppLatestVersion(new AppVersionManagerVO(cloud.Url + "/cwds/pbm.hex", version, "Active") { appName = "PBM" });
                }
                controller.setAppLatestVersion(new AppVersionManagerVO(cloud.Url + "/cwds/pbm.hex", "3.2A", "Inactive") { appName = "PBM" });
                // Splitting on { gives one part more than there are braces, so 5 means all four
                // flat records are back. Only then is the choice checked.
                App.WaitFor(() => App.Await(controller.MakeWebRequestAsync(cloud.Url + "/cwds/services/userservice/getlatestappversion/PBM/1")).result.Split('{').Length == 5);
                Assert.Equal("3.1B", App.Await(controller.getPBMLatestVersionAsync("/cwds/services/userservice/getlatestappversion/PBM/1")).appVersion);
            }
        }
    }
}
