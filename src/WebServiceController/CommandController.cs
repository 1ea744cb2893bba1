/*
 * Links the desktop app to a web service: it polls the service for a user's commands every two
 * seconds, runs the newest one on either a Bluetooth module or a directly attached device, and
 * posts the reading back. Control runs OnStart, commandTimer_Elapsed, pullingCommandAsync with
 * getCommandAsync, execuateCommand, then storeCommand; on the Bluetooth path, OnSerialDataReceived
 * calls storeCommand later when the reply comes. commandTimer.Enabled is the shared gate: the
 * elapsed handler turns it off while a command runs, and storeCommand turns it back on only while
 * isRunning is true. setPbmController and setEmail must be called before polling can run a
 * command. Other methods fetch version records, post connection status and authenticate a user.
 */
using CloudConnector;
using PhotonMasterBluetoothModule;
using BusinessClasses;
using CsvHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using log4net;
using System.Reflection;
using Microsoft.Identity.Client;
using System.Threading.Tasks;
using System.Timers;
namespace WebServiceController
{


    public partial class CommandController
    {
        private const string _CLASS_NAME = "CommandController";
        /// <summary>
        /// Base address every endpoint path is appended to; the constructor and OnStart replace it
        /// with the cached value.
        /// </summary>
        private string _webserviceURL = "https://webdataservices.example";

        public string WebserviceURL
        {
            get { return _webserviceURL; }
            set { _webserviceURL = value; }
        }
        /// <summary>
        /// Used to marshal UI work onto its thread, and, when it is a MainForm, to report
        /// connection errors.
        /// </summary>
        public Form mainForm;
        /// <summary>
        /// An empty string means no user. getCommandAsync then reports Unauthorized instead of
        /// calling the service, and testWebServiceConnectionAsync returns false without sending
        /// anything.
        /// </summary>
        public string emailId = "";
        /// <summary>
        /// Upper-cased text of the last command sent to the Bluetooth module. READ is sent only
        /// when it differs, and RLU only after some earlier command, so repeating a command sends
        /// it to the error branch.
        /// </summary>
        public string prevCommand = null;
        public static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public Helper helper;
        private string accessToken;
        private PhotonMasterBluetoothModule.PBMController pbmController;
        private int oldCommondCount;
        public System.Timers.Timer commandTimer;
        public PhotonMaster.PhotonMasterController photonMasterController { get; set; }
        private User user;
        private System.Timers.Timer testCommandTimer;
        private List<LccCommandVO> commandList;
        /// <summary>
        /// The last command taken from a poll. OnSerialDataReceived writes the Bluetooth reply into
        /// it, so it must be set before a reply arrives.
        /// </summary>
        private LccCommandVO command;
        /// <summary>
        /// Copied into commandTimer.Enabled by storeCommand and by an empty poll, so an onStop is
        /// not undone by an upload or poll still in flight.
        /// </summary>
        public bool isRunning = false;
        /// <summary>
        /// Sent to the service in command polls and status checks; nothing local depends on it.
        /// </summary>
        public bool status = false;

        /// <summary>
        /// The default URL is written to the cache and then read back, so WebserviceURL ends up as
        /// whatever the cache file holds afterwards: the default, an older value if the write
        /// failed, or an empty string if the read failed.
        /// </summary>
        public CommandController(Form mainForm)
        {
            this.mainForm = mainForm;
            oldCommondCount = 0;
            helper = new Helper();
            helper.LogWebServiceUrl(WebserviceURL);
            WebserviceURL = helper.getWebServiceUrl();
            photonMasterController = new PhotonMaster.PhotonMasterController();
        }


        /// <summary>
        /// Keeps userV in the user field and returns true only when the service returns a user
        /// record; exceptions and failed calls give false.
        /// </summary>
        public async Task<bool> validateUserCredentialAsync(User userV)
        {
            user = userV;
            bool result = false;
            try
            {
                UserVO userVO = await getAuthenticatedUserAsync(userV);
                if (userVO != null)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }
            return result;
        }

        /// <summary>
        /// Reloads the base URL from the cache, resets the command list, then polls every 2000 ms.
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, not on the form's thread,
        /// which is why UI work later goes through mainForm.Invoke.
        /// </summary>
        public void OnStart()
        {

            try
            {

                WebserviceURL = helper.getWebServiceUrl();
                initializeCommandController();
                logger.Info("Cloud Connector Services : Started.");
                isRunning = true;
                commandTimer = new System.Timers.Timer();
                commandTimer.Interval = 2000; //2 seconds
                commandTimer.Elapsed += new System.Timers.ElapsedEventHandler(commandTimer_Elapsed);
                commandTimer.Enabled = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }

        }

        /// <summary>
        /// Only disables the timer. A command already running still reaches storeCommand, which
        /// then leaves the timer off because isRunning is now false.
        /// </summary>
        public void onStop()
        {
            if (isRunning)
            {
                if (commandTimer != null)
                {
                    commandTimer.Enabled = false;
                }
                isRunning = false;
                logger.Info("Cloud Connector Services : Stoped.");
            }
        }

        /// <summary>
        /// Turning the timer off before the await and back on after it keeps at most one status
        /// check in flight from this timer.
        /// </summary>
        private async void testCommandTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                testCommandTimer.Enabled = false;
                await testWebServiceConnectionAsync();
                testCommandTimer.Enabled = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }

        }



        /// <summary>
        /// Being async void, this returns to the timer at the first await. The Enabled check,
        /// followed by turning the timer off, makes an elapse that arrives after the timer was
        /// switched off do nothing.
        /// </summary>
        private async void commandTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (commandTimer.Enabled == true)
                {
                    commandTimer.Enabled = false;
                    // A poll that finds nothing keeps the current command, whose Bluetooth reply
                    // may still be on its way.
                    LccCommandVO pulledCommand = await pullingCommandAsync(emailId);
                    logger.Debug(MethodBase.GetCurrentMethod().Name + "\r\n Local IP : " + GetLocalIPAddress() + " : commands = " + (pulledCommand != null ? pulledCommand.ToString() : null));
                    if (pulledCommand != null)
                    {
                        command = pulledCommand;
                        logger.Info(string.Format("Cloud Connector Services : command {0} recieved.", command.commandText));
                        // Polling stays off while the command runs; storeCommand turns it back on
                        // once the reading is stored, for the Bluetooth module when its reply
                        // arrives through OnSerialDataReceived.
                        commandTimer.Enabled = false;
                        // Returns -1 on the Bluetooth path, because the reading arrives later
                        // through OnSerialDataReceived. On the direct-device path it returns the
                        // RLU count, or -1.
                        var result = execuateCommand(command);
                        logger.Debug(MethodBase.GetCurrentMethod().Name + "\r\n Local IP : " + GetLocalIPAddress() + " : count = " + result.ToString());
                    }
                    else
                    {
                        // With nothing to run, polling resumes only if onStop hasn't been called
                        // meanwhile.
                        commandTimer.Enabled = isRunning;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }

        }

        /// <summary>
        /// Posts the email and status as JSON to the status endpoint and returns true only when the
        /// response statusCode is 1. Failures are logged with the base URL and give false.
        /// </summary>
        public async Task<bool> testWebServiceConnectionAsync()
        {
            bool result = false;
            if (emailId != "")
            {
                try
                {
                    PBMConnectionVO pbmConnection = new PBMConnectionVO();
                    pbmConnection.emailId = emailId;
                    pbmConnection.status = status;
                    logger.Debug("inside test connection");
                    string url = "/cwds/services/userservice/status";
                    string webServiceUrl = WebserviceURL + url;
                    StringBuilder sb = new StringBuilder();
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    js.Serialize(pbmConnection, sb);
                    string json = sb.ToString();
                    Content responseResult = await TestPostRequestAsync(webServiceUrl, json);
                    if (responseResult.statusCode == 1)
                    {
                        result = true;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex.Message + "\r\n webserviceURL = " + WebserviceURL);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the first IPv4 address of this host, or a fixed message when there is none; it
        /// is used only in debug log lines.
        /// </summary>
        private string GetLocalIPAddress()
        {
            var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            return "Local IP Address Not Found!";
        }


        /// <summary>
        /// Requests an app-only token with MSAL's client-credentials flow and keeps it in
        /// accessToken. Both listed MSAL exceptions are swallowed and leave accessToken unchanged;
        /// any other exception goes to the awaiting caller.
        /// </summary>
        public async Task getTokenAsync()
        {
            string clientId = "YOUR_CLIENT_ID";
            string secret = "YOUR_CLIENT_SECRET";
            string[] Scopes = {clientId+"/.default" };
            string redirectURL = "https://dashboard.example";
            string authority = "https://login.microsoftonline.com/example-tenant.onmicrosoft.com/";
            AuthenticationResult accessTokenResponse = null;
            try
            {
                AcquireTokenForClientParameterBuilder tokenObtained = ConfidentialClientApplicationBuilder
                        .Create(clientId)
                        .WithClientSecret(secret)
                        .WithRedirectUri(redirectURL)
                        .WithAuthority(authority, true)
                        .Build()
                        .AcquireTokenForClient(Scopes);
                accessTokenResponse = await tokenObtained.ExecuteAsync();
                accessToken = accessTokenResponse.AccessToken;
            }
            catch (MsalUiRequiredException ex)
            {

            }
            catch (MsalServiceException ex) when (ex.Message.Contains("AADSTS70011"))
            {
                // Invalid scope. The scope has to be in the form of <Application ID URL>/.default
            }
        }

        /// <summary>
        /// Resets the command list to empty, so the tracked count becomes 0.
        /// </summary>
        public void initializeCommandController()
        {
            try
            {
                commandList = new List<LccCommandVO>();
                oldCommondCount = commandList.Count;
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// async void, so callers can't await it or see its failures. Only a statusCode of -1 is
        /// reported to the form; any other outcome is silent.
        /// </summary>
        public async void setAppLatestVersion(AppVersionManagerVO appVersion)
        {
            string url = WebserviceURL + "/cwds/services/userservice/addnewappversion";
            try
            {
                StringBuilder sb = new StringBuilder();
                JavaScriptSerializer js = new JavaScriptSerializer();
                js.Serialize(appVersion, sb);
                string json = sb.ToString();
                Content r = await MakeWebPostRequestAsync(url, json);
                if (r.statusCode == -1 && mainForm is MainForm)
                {
                    ((MainForm)mainForm).onConnectionError(r.message);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }


        }
        /// <summary>
        /// Builds a fixed version record for the desktop app. applyOn is the current UTC time in
        /// milliseconds since the Unix epoch, the same scale pullingCommandAsync uses for command
        /// dates.
        /// </summary>
        public AppVersionManagerVO getCCAppVersionManagerVO()
        {
            AppVersionManagerVO result = new AppVersionManagerVO();
            result.downloadURL = WebserviceURL + "/cwds/setup.exe";
            result.appVersion = "0.0.18";
            result.applyToOrg = "TorreNia";
            result.id = "3";
            result.applyOn = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            result.replacedVersion = "0.0.17";
            result.status = "Active";
            result.appName = "CC";
            return result;
        }
        /// <summary>
        /// Same construction as getCCAppVersionManagerVO for the module firmware, except that id is
        /// not set and keeps its default.
        /// </summary>
        public AppVersionManagerVO getPBMAppVersionManagerVO()
        {
            AppVersionManagerVO result = new AppVersionManagerVO();
            result.downloadURL = WebserviceURL + "/cwds/pbm.hex";
            result.appVersion = "2.D";
            result.applyToOrg = "TorreNia";
            result.applyOn = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            result.replacedVersion = "2.C";
            result.status = "Active";
            result.appName = "PBM";
            return result;
        }

        /// <summary>
        /// Appends command to the base URL as the endpoint path. An empty body or "[]" skips
        /// parsing. Each record computes its Nums, and the Active record with the highest Nums[0],
        /// then Nums[1], then Nums[2], is returned. If no record is Active, indexing the empty list
        /// throws, the catch logs it, and the method returns null.
        /// </summary>
        public async Task<CCVersionManagerVO> getCCLatestVersionAsync(string command)
        {
            List<CCVersionManagerVO> ccVersions = null;
            string url = null;
            try
            {

                url = WebserviceURL + command;
                Content result = await MakeWebRequestAsync(url);
                if (result.statusCode == 1 && !string.IsNullOrEmpty(result.result) && result.result != "[]")
                {
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    ccVersions = js.Deserialize<IEnumerable<CCVersionManagerVO>>(result.result).ToList();
                    foreach (CCVersionManagerVO ccVersion in ccVersions)
                    {
                        ccVersion.setNums();
                    }
                    return ccVersions.Where(v => v.status == "Active").OrderByDescending(v => v.Nums[0]).ThenByDescending(v => v.Nums[1]).ThenByDescending(v => v.Nums[2]).ToList()[0];
                }
                else if (result.statusCode == -1 && mainForm is MainForm)
                {
                    ((MainForm)mainForm).onConnectionError(result.message);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }
            return null;
        }
        /// <summary>
        /// Same selection as getCCLatestVersionAsync, for module versions.
        /// </summary>
        public async Task<PBMVersionManagerVO> getPBMLatestVersionAsync(string command)
        {
            List<PBMVersionManagerVO> pbmVersions = null;
            string url = null;
            Content result = null;
            try
            {
                url = WebserviceURL + command;
                result = await MakeWebRequestAsync(url);
                if (result.statusCode == 1 && !string.IsNullOrEmpty(result.result) && result.result != "[]")
                {
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    pbmVersions = js.Deserialize<IEnumerable<PBMVersionManagerVO>>(result.result).ToList();
                    foreach (PBMVersionManagerVO pbmVersion in pbmVersions)
                    {
                        pbmVersion.setNums();
                    }
                    return pbmVersions.Where(v => v.status == "Active").OrderByDescending(s => s.Nums[0]).ThenByDescending(s => s.Nums[1]).ThenByDescending(s => s.Nums[2]).ToList()[0];
                }
                else if (result.statusCode == -1 && mainForm is MainForm)
                {
                    ((MainForm)mainForm).onConnectionError(result.message);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }
            return null;
        }


        /// <summary>
        /// Replaces commandList with the latest fetch and considers only its last element; earlier
        /// entries are never run. A failed or empty fetch returns null.
        /// </summary>
        public async Task<LccCommandVO> pullingCommandAsync(string userId)
        {
            LccCommandVO command = null;
            commandList = await getCommandAsync(userId);
            logger.Debug(MethodBase.GetCurrentMethod().Name + "\r\n Local IP : " + GetLocalIPAddress() + " : commandList count = " + (commandList != null ? commandList.Count.ToString() : "0"));
            logger.Debug(MethodBase.GetCurrentMethod().Name + "\r\n Local IP : " + GetLocalIPAddress() + " : oldCommondCount = " + oldCommondCount.ToString());
            if (commandList != null && commandList.Count > 0)
            {
                oldCommondCount = commandList.Count;
                command = commandList[commandList.Count - 1];
                // A date of 0 or less skips the age check; an inactive command is dropped either
                // way.
                if (command.date > 0 || !command.active)
                {
                    System.DateTime origin = new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
                    // A command expires one minute after its date, read as UTC milliseconds since
                    // the Unix epoch: one stamped 30 seconds ago is kept, and one stamped 90
                    // seconds ago becomes null.
                    System.DateTime expiry = origin.AddMilliseconds(command.date).AddMinutes(1);
                    if (expiry < DateTime.UtcNow || !command.active)
                    {
                        command = null;
                    }
                }
                logger.Debug(MethodBase.GetCurrentMethod().Name + "\r\n Local IP : " + GetLocalIPAddress() + " : command = " + (command != null ? command.ToString() : null));
            }
            return command;
        }

        /// <summary>
        /// Branches on whether the Bluetooth module reports a connection. If connected, READ or RLU
        /// is written to the module and the result comes later. Otherwise the direct device is read
        /// at once and the reading is stored. Any exception, including one from a null
        /// pbmController, stores the command as inactive.
        /// </summary>
        public Int64 execuateCommand(LccCommandVO command)
        {
            Int64 rluCount = -1;
            try
            {
                if (pbmController.isConnected() == true)
                {
                    // READ goes out when nothing has been sent yet or the last command differed.
                    // RLU needs an earlier command, so RLU as the very first command falls to the
                    // error branch.
                    if (command.commandText.ToUpper() == "READ" && command.active == true && (prevCommand == null || command.commandText.ToUpper() != prevCommand))
                    {
                        prevCommand = command.commandText.ToUpper();
                        logger.Debug("previous command in READ" + prevCommand);
                        string cmd = "04OB3\r";
                        commandTimer.Enabled = false;
                        pbmController.executeCommand(cmd);
                    }
                    else if (command.commandText.ToUpper() == "RLU" && command.active == true && prevCommand != null && command.commandText.ToUpper() != prevCommand)
                    {
                        prevCommand = command.commandText.ToUpper();
                        logger.Debug("previous command in RLU" + prevCommand);
                        string cmd = "04PB4\r";
                        commandTimer.Enabled = false;
                        pbmController.executeCommand(cmd);
                    }
                    else
                    {
                        // Reached for inactive or unknown commands and for a repeat of the
                        // previous command. storeCommand uploads the command and turns polling
                        // back on while the user is shown the message.
                        command.active = false;
                        storeCommand(command);
                        // Restores and focuses the main window so the message box is seen, on the
                        // window's own thread.
                        mainForm.Invoke((MethodInvoker)delegate
                        {
                            mainForm.WindowState = FormWindowState.Normal;
                            mainForm.Activate();
                            MessageBox.Show("Unexpected error occurred. Please choose the Reset PBM option from the Cloud Connector main menu. If the issue persists, try restarting the Cloud Connector software.");
                        });
                    }
                }
                else
                {
                    // Device parameters are set only when initialization reports true; the door
                    // check and reading below are tried either way.
                    if (photonMasterController.initialzeDevice() == true)
                    {
                        photonMasterController.setupDeviceParameters();
                    }
                    if (!photonMasterController.isDoorOpen())
                    {

                        rluCount = photonMasterController.readRLU();
                        if (rluCount != -1)
                        {
                            logger.Info(MethodBase.GetCurrentMethod().Name + " RLU Count : " +
                                rluCount.ToString());
                        }
                    }
                    else
                    {
                        logger.Info(MethodBase.GetCurrentMethod().Name + " PM Door opened.");
                    }
                    // A failed read or an open door both leave rluCount at -1, so the service
                    // receives the text "-1" as the reading.
                    command.readValue = rluCount.ToString();
                    storeCommand(command);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message);
                command.active = false;
                storeCommand(command);
            }

            return rluCount;
        }


        /// <summary>
        /// The status flag goes into the URL as "True" or "False" through bool.ToString. Returns
        /// null for an empty email, a failed call or an empty body.
        /// </summary>
        public async Task<List<LccCommandVO>> getCommandAsync(string userId)
        {
            List<LccCommandVO> commands = null;
            string url = null;
            Content result = null;
            if (userId != "")
            {
                try
                {
                    url = WebserviceURL + "/cwds/services/userservice/getcommand/" + userId + "/" + status.ToString();
                    result = await MakeWebRequestAsync(url);
                    if (result.statusCode == 1 && !string.IsNullOrEmpty(result.result))
                    {
                        JavaScriptSerializer js = new JavaScriptSerializer();
                        commands = js.Deserialize<IEnumerable<LccCommandVO>>(result.result).ToList();
                    }
                    else if (result.statusCode == -1 && mainForm is MainForm)
                    {
                        ((MainForm)mainForm).onConnectionError(result.message);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex.Message, ex);
                }
            }
            else
            {
                ((MainForm)mainForm).onConnectionError("Unauthorized");
            }
            return commands;
        }

        /// <summary>
        /// EscapeDataString keeps characters such as '/' or spaces in the name from breaking the
        /// path segment. Returns null unless statusCode is 1 and the body is non-empty.
        /// </summary>
        public async Task<UserVO> getAuthenticatedUserAsync(User user)
        {
            UserVO userVO = null;
            string url = WebserviceURL + "/cwds/services/userservice/getauthenticateduser/" + Uri.EscapeDataString(user.UserName);
            Content result = null;
            try
            {
                // The password goes with the name, so that the service checks both.
                result = await MakeWebPostRequestAsync(url, new JavaScriptSerializer().Serialize(user));
                if (result.statusCode == 1 && !string.IsNullOrEmpty(result.result))
                {
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    userVO = js.Deserialize<UserVO>(result.result);
                }
                else if (result.statusCode == -1 && mainForm is MainForm)
                {
                    ((MainForm)mainForm).onConnectionError(result.message);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }
            return userVO;
        }

        /// <summary>
        /// Always marks the command inactive before upload and re-enables polling when done, even
        /// on failure, unless the service was stopped meanwhile.
        /// </summary>
        public async void storeCommand(LccCommandVO result)
        {
            string url = WebserviceURL + "/cwds/services/userservice/storecommand";
            // checksum and publishedBy have no DataMember, but JavaScriptSerializer ignores
            // data-contract attributes and serializes every public property, so both are still
            // sent.
            result.checksum = 0;
            result.publishedBy = result.ownerId;
            result.active = false;
            try
            {
                StringBuilder sb = new StringBuilder();
                JavaScriptSerializer js = new JavaScriptSerializer();
                js.Serialize(result, sb);
                string json = sb.ToString();
                Content r = await MakeWebPostRequestAsync(url, json);
                if (r.statusCode == -1 && mainForm is MainForm)
                {
                    ((MainForm)mainForm).onConnectionError(r.message);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }
            // Runs after the await, so polling resumes only once the upload has finished or
            // failed.
            commandTimer.Enabled = isRunning;
        }



        /// <summary>
        /// Handles the Bluetooth module's reply by writing e.result into the current command and
        /// uploading it, which re-enables polling. Events built with the byte-array constructor
        /// carry a null result.
        /// </summary>
        public void OnSerialDataReceived(object source, LccCommandEventArgs e)
        {
            command.readValue = e.result;
            storeCommand(command);
        }

        /// <summary>
        /// Must be called before execuateCommand, which checks this controller's connection first.
        /// </summary>
        public void setPbmController(PBMController pBMController)
        {
            this.pbmController = pBMController;
        }

        public LccCommandVO getCommandVO()
        {
            return command;
        }
        public void setEmail(string email)
        {
            this.emailId = email;
        }

        public void setStatus(bool status)
        {
            this.status = status;
        }
    }

}
