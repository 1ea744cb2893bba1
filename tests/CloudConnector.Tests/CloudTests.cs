/*
 * Checks the connector's cloud side end to end. A form or a bare CommandController is pointed at
 * cloud.Url, and the tests read back what the service stored through cloud.Service, or what the
 * form shows. Commands are planted with Issue, which posts straight to the storecommand path, and
 * are found again by id with Stored. Several tests read the cached credential file and web-service
 * URL through Helper. Those that depend on a fresh state delete the credential file first.
 */
using BusinessClasses;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WebServiceController;
using Xunit;

namespace CloudConnector.Tests
{
    public class CloudTests
    {
        /// <summary>
        /// Built by plain string concatenation, not Path.Combine, so App.CachedData must already
        /// end with a separator for this to name a file inside it.
        /// </summary>
        private static string CredentialFile
        {
            get { return App.CachedData + Config.CredentialFileName; }
        }

        /// <summary>
        /// Milliseconds since the Unix epoch in UTC, truncated by the cast. The tests subtract
        /// 61000 from it to date a command 61 seconds in the past.
        /// </summary>
        private static long Now
        {
            get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }
        }

        /// <summary>
        /// Stores a READ command for this owner and id, with the given date, directly through the
        /// service. The form is bypassed entirely. The envelope's statusCode must be 1, or the test
        /// fails before any polling is looked at.
        /// </summary>
        private static void Issue(CommandController controller, int id, string owner, long date)
        {
            var command = new LccCommandVO("READ", true, owner, id, null, 0) { date = date };
            Assert.Equal(1, App.Await(controller.MakeWebPostRequestAsync(controller.WebserviceURL + "/cwds/services/userservice/storecommand",
                new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(command))).statusCode);
        }

        /// <summary>
        /// Single throws when no command or several carry this id. A command that was never stored
        /// therefore fails the test at this point, rather than as a null later.
        /// </summary>
        private static Dictionary<string, object> Stored(Cloud cloud, int id)
        {
            return cloud.Service.Commands.Single(c => (int)c["id"] == id);
        }

        [Fact]
        public void ConnectCachesCredentialsAndDisconnectStops()
        {
            // Starts with no cached credentials, so the assertions below see only what this
            // connection writes.
            File.Delete(CredentialFile);
            using (var cloud = new Cloud())
            using (var app = new App("PhotonMaster"))
            {
                app.EnterEmail("anna@lab.example");
                app.Connect(cloud.Url);
                App.WaitFor(() => app.Text("lblConnectionStatus") == "Connection Status: Connected");
                App.WaitFor(() => app.Controller.isRunning);
                // Connecting must make the form report a status for this email, which the service
                // keeps under the emailId it was sent.
                Assert.True(cloud.Service.Statuses.ContainsKey("anna@lab.example"));
                // A fresh Helper must read back the cached user lab with password secret, and the
                // URL just connected to.
                User cached = new Helper().getUserCredential();
                Assert.Equal("lab", cached.UserName);
                Assert.Equal("secret", cached.Password);
                Assert.Equal(cloud.Url, new Helper().getWebServiceUrl());

                // isRunning is checked right after the click, with no wait, so disconnecting must
                // stop the service synchronously.
                app.Find<Button>("btnDisconnect").PerformClick();
                Assert.False(app.Controller.isRunning);
                Assert.Equal("Disconnected.", app.Text("lblSettingStatus"));
            }
        }

        [Fact]
        public void ConnectToStoppedServiceShowsErrorAndCachesNothing()
        {
            File.Delete(CredentialFile);
            string url;
            // The service is disposed at once, so its URL names a port where nothing answers.
            using (var cloud = new Cloud())
            {
                url = cloud.Url;
            }
            using (var app = new App("PhotonMaster"))
            {
                app.EnterEmail("anna@lab.example");
                app.Connect(url);
                // A failed connection must show the URL error and leave neither a cached
                // credential nor a running service.
                App.WaitFor(() => app.Text("lblSettingStatus") == "The web service could not be reached. Please check the URL.");
                Assert.Null(new Helper().getUserCredential());
                Assert.False(app.Controller.isRunning);
            }
        }

        [Fact]
        public void UnauthorizedAnswerShowsInvalidCredentials()
        {
            var listener = new HttpListener();
            // Borrows a free address from a Cloud that is disposed straight away, then listens on
            // it directly.
            using (var cloud = new Cloud())
            {
                listener.Prefixes.Add(cloud.Url + "/");
            }
            listener.Start();
            // Answers exactly one request, with 401 and no body. The controller's getCommandAsync
            // must then give null and the form must show the invalid-credentials message.
            Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                context.Response.StatusCode = 401;
                context.Response.Close();
            });
            using (var app = new App())
            {
                // The prefix was given with a trailing slash. It is trimmed back to the form
                // cloud.Url has, since the tests append paths that start with a slash.
                app.Controller.WebserviceURL = listener.Prefixes.Single().TrimEnd('/');
                Assert.Null(App.Await(app.Controller.getCommandAsync("anna@lab.example")));
                App.WaitFor(() => app.Text("lblSettingStatus") == "The user name or password is invalid.");
            }
            listener.Close();
        }

        [Fact]
        public void ReadCommandReadingsFromPhotonMasterAndModuleAreStored()
        {
            using (var cloud = new Cloud())
            using (var app = new App("PhotonMaster"))
            {
                app.EnterEmail("anna@lab.example");
                app.Connect(cloud.Url);
                App.WaitFor(() => app.Controller.isRunning);
                // A command dated now must be picked up by the running form and answered with a
                // positive PhotonMaster reading. It must be stored back with active set to false.
                Issue(app.Controller, 1, "anna@lab.example", Now);
                App.WaitFor(() => Stored(cloud, 1)["readValue"] != null);
                Assert.True(long.Parse((string)Stored(cloud, 1)["readValue"]) > 0);
                Assert.False((bool)Stored(cloud, 1)["active"]);

                // The module's reply, with no command typed, is the current command's reading,
                // even after polls that found no new command.
                App.Pump(3000);
                // A module line as the form receives it, ending in a carriage return. The stored
                // reading must become 2E000123: the eight characters after the 05O prefix, with
                // the rest dropped.
                app.Form.OnSerialDataReceived(null, new LccCommandEventArgs("05O2E000123456789\r"));
                App.WaitFor(() => (string)Stored(cloud, 1)["readValue"] == "2E000123");
                // Data handed to the controller directly is stored as it stands, 00000042.
                app.Controller.OnSerialDataReceived(null, new LccCommandEventArgs("00000042"));
                App.WaitFor(() => (string)Stored(cloud, 1)["readValue"] == "00000042");

                // After App.Plug with the door-open line, a new command must be answered with -1
                // instead of a reading.
                App.Plug("PhotonMaster door open");
                Issue(app.Controller, 2, "anna@lab.example", Now);
                App.WaitFor(() => Stored(cloud, 2)["readValue"] != null);
                Assert.Equal("-1", Stored(cloud, 2)["readValue"]);
            }
        }

        [Fact]
        public void CommandOlderThanAMinuteIsDropped()
        {
            using (var cloud = new Cloud())
            {
                var controller = new CommandController(new Form()) { WebserviceURL = cloud.Url };
                // A command dated 61 seconds ago must give null from pullingCommandAsync, while
                // one dated now is returned by id. The cut-off therefore lies between 0 and 61
                // seconds of age.
                Issue(controller, 1, "anna@lab.example", Now - 61000);
                Assert.Null(App.Await(controller.pullingCommandAsync("anna@lab.example")));
                Issue(controller, 2, "anna@lab.example", Now);
                Assert.Equal(2, App.Await(controller.pullingCommandAsync("anna@lab.example")).id);
            }
        }

        [Fact]
        public void ProgramUpdateIsOfferedDownloadedAndRun()
        {
            using (var cloud = new Cloud())
            using (var app = new App())
            {
                app.Controller.WebserviceURL = cloud.Url;
                // With no CC version stored yet, the update check must report the program up to
                // date.
                app.MenuItem("checkUpdateForCloudConnectorToolStripMenuItem").PerformClick();
                App.WaitFor(() => app.Text("label9") == "Cloud Connector is up to date.");

                File.Copy(typeof(CloudConnectorUtility.Program).Assembly.Location, Path.Combine(cloud.Files, "setup.exe"), true);
                // Version 3.0.15 is above the 3.0.14 the form shows at start, so the next check
                // must offer it.
                app.Controller.setAppLatestVersion(new AppVersionManagerVO(cloud.Url + "/cwds/setup.exe", "3.0.15", "Active") { appName = "CC" });
                App.Pump(500);
                app.MenuItem("checkUpdateForCloudConnectorToolStripMenuItem").PerformClick();
                App.WaitFor(() => app.Text("label9") == "Cloud Connector version 3.0.15 is available. Do you want to install it now?");
                // Accepting must download the setup file into the cache and close the form.
                app.Find<Button>("btnYes").PerformClick();
                App.WaitFor(() => app.Form.IsDisposed);
                Assert.True(File.Exists(App.CachedData + Config.SetupFileName));
            }
        }

        [Fact]
        public void CredentialsAndVersionsWithoutScreen()
        {
            // The service knows one user, lab with password secret. Validation must fail both for
            // a wrong password and for an unknown user name.
            using (var cloud = new Cloud("lab:secret"))
            {
                var controller = new CommandController(new Form()) { WebserviceURL = cloud.Url };
                Assert.True(App.Await(controller.validateUserCredentialAsync(new User { UserName = "lab", Password = "secret" })));
                Assert.False(App.Await(controller.validateUserCredentialAsync(new User { UserName = "lab", Password = "guess" })));
                Assert.False(App.Await(controller.validateUserCredentialAsync(new User { UserName = "guest", Password = "secret" })));

                // Stores the CC version record the controller builds for itself, then retries the
                // read until the service returns it. The record must parse to 0, 0, 18 and point
                // its download at /cwds/setup.exe on this service.
                controller.setAppLatestVersion(controller.getCCAppVersionManagerVO());
                CCVersionManagerVO latest = null;
                App.WaitFor(() => (latest = App.Await(controller.getCCLatestVersionAsync("/cwds/services/userservice/getlatestappversion/CC/1"))) != null);
                Assert.Equal(new[] { 0, 0, 18 }, latest.Nums);
                Assert.Equal(cloud.Url + "/cwds/setup.exe", latest.downloadURL);
            }
        }
    }
}
