/*
 * Runs the main window and the background logic that connects a PBM device on a serial port and a
 * PhotonMaster device on USB with a web service. It checks network and service reachability,
 * follows device plug and unplug through WMI, polls hourly for new application and firmware
 * versions, downloads and runs the installer or flashes firmware with an external utility, and
 * exports readings from the PBM to CSV. MainForm_Load starts BackendWorkThread. From then on,
 * timers, WMI watchers, web calls and serial callbacks run off the UI thread and report back by
 * posting a CloudConnectorStatus to setStatus through BeginInvoke. setStatus is the one place
 * where labels, icons and buttons change with the connection state. Connection flags, cached
 * update results and the export buffers are fields shared by all these callbacks, and changePanels
 * and the display helpers keep one of panels 1 to 6 visible at a time.
 */
using BusinessClasses;
using CsvHelper;
using log4net;
using log4net.Config;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json;
using PhotonMaster;
using PhotonMasterBluetoothModule;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using WebServiceController;
using FTD2XX_NET;
using System.Net.Mail;
using CloudConnector.App_Code.BusinessClasses;
using Timer = System.Timers.Timer;

namespace CloudConnector
{
    public class MainForm : Form
    {
        /// <summary>
        /// Assigned to the form's Name at the end of InitializeComponent.
        /// </summary>
        private const string _CLASS_NAME = "MainForm";

        /// <summary>
        /// Drives the periodic command workflow. OnStart and onStop start and stop it, and its
        /// commandTimer and isRunning are also set directly here when a device disappears. OnStop
        /// sets this field to null, so nothing may use it after shutdown.
        /// </summary>
        CommandController commandController;
        /// <summary>
        /// Not created by this class: MainForm_Load copies it from commandController, so it stays
        /// null until Load has run, and every later caller relies on that.
        /// </summary>
        PhotonMaster.PhotonMasterController photonMasterController;
        /// <summary>
        /// Created in the constructor and handed to commandController, so the form and the
        /// controller work with the same PBM connection.
        /// </summary>
        PBMController pbmController;

        /// <summary>
        /// Firmware version string last read from the PBM by checkUpdateForPBM. The flash log
        /// messages quote it as the old version, and it is replaced by the new version after a
        /// successful flash.
        /// </summary>
        String currentVersion;

        /// <summary>
        /// Created in MainForm_Load. It loads and saves the user credentials and web service URL,
        /// and populateDataList uses it to map record type codes to type names.
        /// </summary>
        public Helper helper;
        private User user;

        /// <summary>
        /// These are System.Timers timers, so their Elapsed handlers run on thread-pool threads and
        /// must post every UI change through BeginInvoke.
        /// </summary>
        private Timer checkUpdateTimer;
        private Timer checkPBMUpdateTimer;
        /// <summary>
        /// Ticks only while connectivity or a device is missing. startCheckInternetConnectionTimer
        /// and stopCheckInternetConnectionTimer switch between this timer and the two hourly update
        /// timers, so only one side runs at a time.
        /// </summary>
        private Timer checkInternetConnectionTimer;

        /// <summary>
        /// Delegate instances created in MainForm_Load. Every BeginInvoke in this class passes one
        /// of them, so no background work may post before Load has assigned them.
        /// </summary>
        private StartCheckInternetConnectionTimerDelgate mStartCheckInternetConnectionTimerDelgate;
        private SetStatusDelgate mSetStatusDelgate;
        private ShowSerialDataDelgate mShowSerialDataDelgate;

        //Variable will get set when the latest version information is retrieved
        String CloudConnectorDownloadUrl = "";

        /// <summary>
        /// Set by checkUpdateForPBM from the latest firmware record; btnPBMYes_Click downloads from
        /// it.
        /// </summary>
        String PBMdownloadUrl = "";

        /// <summary>
        /// WMI watchers for USB hub creation and deletion, used to follow the PhotonMaster
        /// connection.
        /// </summary>
        ManagementEventWatcher usbInsertWatcher;
        ManagementEventWatcher usbRemoveWatcher;

        /// <summary>
        /// WMI watchers for general device change events, used to follow the PBM connection. OnStop
        /// stops all four watchers.
        /// </summary>
        ManagementEventWatcher deviceCreationWatcher;
        ManagementEventWatcher deviceRemovalWatcher;

        /// <summary>
        /// Number of record replies still expected during an export. The U case of ShowSerialData
        /// sets it from the first reply, and it drops by one each time commandExecutor sends
        /// another request.
        /// </summary>
        int count = 0;
        /// <summary>
        /// CSV path chosen in toolStripMenuItem2_Click. While it is non-null, serial replies are
        /// treated as export data; it returns to null when the export ends or fails.
        /// </summary>
        string exportFileName;

        /// <summary>
        /// Finished rows for the CSV, filled by populateDataList and cleared after each export.
        /// </summary>
        HashSet<PBMData> pbmDataSet = new HashSet<PBMData>();
        /// <summary>
        /// Rows still being built, keyed by record group, so that calibration and measurement
        /// records read one after another merge into one row.
        /// </summary>
        Dictionary<string, PBMData> map = new Dictionary<string, PBMData>();
        /// <summary>
        /// Set when a measurement record of each kind has been seen. populateDataList uses these
        /// flags to decide when the open row under a key is complete and can move to pbmDataSet.
        /// </summary>
        private bool isBactMeasurementComplete = false;
        private bool isChemMeasurementComplete = false;
        private bool isRLUMeasurementComplete = false;
        /// <summary>
        /// Set by ShowSerialData just before the last sorted record, so populateDataList moves
        /// whatever row is still open.
        /// </summary>
        private bool isEndOfList = false;

        /// <summary>
        /// Type of the record most recently handled. nextType is overwritten for every record;
        /// prevType only for measurement records.
        /// </summary>
        String prevType = "";
        String nextType = "";

        /// <summary>
        /// Latest calibration blank and reference readings. They outlive a single row so that a
        /// later measurement record can copy them in, and they are reset to null after each export.
        /// </summary>
        public String bactToxBlank = null;
        public String bactToxRef = null;
        public String chemToxBlank = null;
        public String chemToxRef = null;
        /// <summary>
        /// Raw export records keyed by the record number parsed from their text. populateDataList
        /// therefore sees them in ascending number order, whatever order they arrived in.
        /// </summary>
        SortedDictionary<int, byte[]> sortedResults = new SortedDictionary<int, byte[]>();

        /// <summary>
        /// Number of records written by the previous export pass. The export menu resets it to
        /// zero, which lets the first pass always write.
        /// </summary>
        int initialCount = 0;

        public string emailId;
        /// <summary>
        /// Result of the last web service test. onConnectionError clears it for errors on the
        /// service side.
        /// </summary>
        bool hasWebServiceAccess = true;
        /// <summary>
        /// Set when the PBM goes away, or when startup finds no device. The next device-arrival
        /// event then takes the full startService path instead of the lighter reconnect path.
        /// </summary>
        bool deviceRemoved = false;
        bool noInitialConnection = false;
        /// <summary>
        /// Cached update results. Once true they stay true, so later passes through startService
        /// and BackendWorkThread skip the web call.
        /// </summary>
        bool hasNewVersionCC = false;
        bool hasNewVersionPBM = false;
        /// <summary>
        /// Let the update prompt panels open automatically only the first time an update is found;
        /// after that, only labels and menu texts change.
        /// </summary>
        bool isFirstPBMUpdateCheck = true;
        bool isFirstCCUpdateCheck = true;
        /// <summary>
        /// Cached connection states, refreshed by the startup thread, the WMI handlers and a few
        /// actions. Other methods read these flags instead of querying the controllers again.
        /// </summary>
        bool isPBMConnected = false;
        bool isPMConnected = false;

        /// <summary>
        /// Last version records fetched from the web service. setStatus reads appVersion from them,
        /// so a successful fetch must come before the NewVersion statuses are posted.
        /// </summary>
        CCVersionManagerVO latestCCVersion;
        PBMVersionManagerVO latestPBMVersion;
        /// <summary>
        /// Starts true. MainForm_Load clears it after the first show, before BackendWorkThread
        /// starts, so later checks see false unless it is set again from outside.
        /// </summary>
        public bool isStartViaStartup = true;
        Thread oThread;

        /// <summary>
        /// Every user-visible string comes from rm, with ci as the culture; loadEnglishResources
        /// sets ci before the first lookup.
        /// </summary>
        ResourceManager rm;
        Assembly assembly;

        CultureInfo ci;

        private System.ComponentModel.IContainer components;

        static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Read afresh each time. It is true when the OS reports a network and at least one
        /// interface is up, is neither tunnel nor loopback, and has both sent and received bytes.
        /// It says nothing about reaching the web service, and two reads in a row can differ.
        /// </summary>
        private bool hasInternetConnection
        {
            get
            {
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (networkInterface.OperationalStatus == OperationalStatus.Up &&
                            networkInterface.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                            networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        {
                            // Byte counters since the interface came up. An adapter that is up but
                            // has never carried traffic in both directions does not count.
                            IPv4InterfaceStatistics statistics = networkInterface.GetIPv4Statistics();

                            if (statistics.BytesReceived > 0 && statistics.BytesSent > 0)
                            {
                                // At this point, most likely there is internet connection in 
                                // the local network at least.
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Builds the controls, the controllers, logging and the resource manager. rm must exist
        /// here because MainForm_Load uses it at once. Any exception is only logged, so later code
        /// can meet null fields.
        /// </summary>
        public MainForm()
        {
            try
            {
                InitializeComponent();
                // The controller receives this form, and the PBM controller created next is shared
                // with it before anything starts.
                commandController = new CommandController(this);

                pbmController = new PBMController();
                commandController.setPbmController(pbmController);

                // Loads the log4net settings from the application configuration file.
                log4net.Config.XmlConfigurator.Configure();

                // Loads this program's own assembly by name so that the ResourceManager finds the
                // LanguageResources tables embedded in it.
                assembly = Assembly.Load("CloudConnector");                
                rm = new ResourceManager("CloudConnector.Resources.LanguageResources", assembly);                               
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Changes the root logger level while the program runs. RaiseConfigurationChanged makes
        /// log4net apply the new level to loggers that already exist.
        /// </summary>
        private void setLoggerLevel(Level logLevel)
        {
            ((Hierarchy)LogManager.GetRepository()).Root.Level = logLevel;
            ((Hierarchy)LogManager.GetRepository()).RaiseConfigurationChanged(EventArgs.Empty);
        }

        #region Control Handlers

        /// <summary>
        /// First real start-up step after the constructor. It sets the culture, shows the window,
        /// wires the controllers to this form, creates the BeginInvoke delegates, loads saved
        /// credentials, sets the first labels and starts BackendWorkThread.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            try
            {
                // Must run first: it sets ci, and every rm.GetString call below uses it.
                loadEnglishResources();

                // The first load shows the window and a tray balloon, then clears the flag; later
                // loads only show a window that is already in the Normal state.
                if (isStartViaStartup)
                {
                    CCNotifyIcon.ShowBalloonTip(500);
                    WindowState = FormWindowState.Normal;
                    this.Show();
                    isStartViaStartup = false;
                }
                else
                {
                    if (WindowState == FormWindowState.Normal)
                        this.Show();
                }

                // Taken from commandController, so the form and the controller share one
                // PhotonMaster connection.
                photonMasterController = commandController.photonMasterController;

                // Hands this form to pbmController for serial data. The delegate created next is
                // what OnSerialDataReceived posts replies with.
                pbmController.setupSerialDataReceivedeventHandler(this);
                mShowSerialDataDelgate = new ShowSerialDataDelgate(ShowSerialData);

                mStartCheckInternetConnectionTimerDelgate = new StartCheckInternetConnectionTimerDelgate(startCheckInternetConnectionTimer);

                mSetStatusDelgate = new SetStatusDelgate(setStatus);

                // Saved credentials, if any, fill the settings fields and the user label; with
                // none, the fields keep their designer values.
                helper = new Helper();
                user = helper.getUserCredential();


                if (user != null)
                {
                    txtUserName.Text = user.UserName;
                    txtPassword.Text = user.Password;
                    lblUserName.Text = rm.GetString("UserStatus", ci).Replace("{0}", user.UserName);
                }

                setStatus(CloudConnectorStatus.ExportNotStarted);

                lblVersion.Text = rm.GetString("Version", ci).Replace("{0}", Application.ProductVersion);

                // BackendWorkThread runs on its own thread so that connection tests and device
                // queries do not block the window; it reports back only through BeginInvoke.
                oThread = new Thread(new ThreadStart(BackendWorkThread));
                oThread.Start();
                // With no PBM at start, the command workflow is held off until a device-arrival
                // event starts it.
                if (!pbmController.isConnected())
                {
                    noInitialConnection = true;
                    commandController.commandTimer.Enabled = false;
                    commandController.isRunning = false;
                }


            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Start-up sequence: it reads both device states, starts device monitoring, then tests
        /// connectivity. With connectivity and a device, it switches to the hourly update timers
        /// and posts StartService. Otherwise it marks the device as removed, checks for an
        /// application update and leaves the five-second connection timer to retry. The plain
        /// thread has no synchronization context, so continuations after the first await run on
        /// pool threads, and all UI work is posted.
        /// </summary>
        async public void BackendWorkThread()
        {
            try
            {
                //To remove setup execution file once application is restarted after auto-update
                helper.RemoveSetupFile();

                // Both flags must be read before startPBMAndPMStatusCheck, which relies on them
                // for its first status labels and the GO LED.
                isPBMConnected = pbmController.isConnected();
                isPMConnected = photonMasterController.isConnected;

                startPBMAndPMStatusCheck();

                // False covers no network, no service and any exception, and in all three cases
                // the five-second timer takes over.
                if (await checkConnection())
                {
                    if (isPBMConnected || isPMConnected)
                    {
                        stopCheckInternetConnectionTimer();

                        // setStatus handles StartService on the UI thread by calling startService,
                        // which checks for updates and starts the command workflow.
                        this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.StartService);
                        return;
                    }
                    else
                        deviceRemoved = true;

                    // Reached only when no device is attached, because the branch above returns;
                    // deviceRemoved has just been set, so the first device arrival runs
                    // startService.
                    if (!hasNewVersionCC)
                    {
                        bool newVersionAvail = await checkUpdateForCloudConnector();
                        hasNewVersionCC = newVersionAvail;
                    }
                    if (hasNewVersionCC)
                    {
                        this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.NewVersionCloudConnector);
                       

                        // isStartViaStartup is already false at this point because MainForm_Load
                        // cleared it, so the first update found opens the update panel.
                        if (!isStartViaStartup && isFirstCCUpdateCheck)
                        {
                            this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.displayCCUpdateAvailable);
                            isFirstCCUpdateCheck = false;
                        }
                    }
                    // Service reachable but no device attached: the five-second timer keeps
                    // polling until checkConnection succeeds with a device present.
                    startCheckInternetConnectionTimer();
                }
                else
                {
                    startCheckInternetConnectionTimer();
                }
                return;
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Posts the first PBM status, pushes the PhotonMaster status through setPhotonMasterGoLED,
        /// and starts both WMI watcher pairs. It must run after isPBMConnected and isPMConnected
        /// have been read, because it uses those cached values.
        /// </summary>
        private void startPBMAndPMStatusCheck()
        {

            // A PBM in DFU mode still counts as present for the status label, so the firmware menu
            // stays reachable for a device that needs reflashing.
            if (isPBMConnected || pbmController.isDFUMode())
            {
                this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.PBMConnected);
                this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.ExportNotStarted);

            }
            else
            {
                this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.PBMNotConnected);
                this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.ExportNotStarted);

            }

            // Sets the GO LED and the PhotonMaster label only if isPMConnected is already true;
            // otherwise it only shows the not-connected label.
            setPhotonMasterGoLED(true);

            startUsbPhotonMasterMonitoring();
            startComPortPBMMonitoring();
        }

        /// <summary>
        /// Fixed to en-US; every later GetString call uses the ci set here.
        /// </summary>
        private void loadEnglishResources()
        {
            ci = new CultureInfo("en-US");            
            getResources(ci);
        }

        private void loadFrenchResources()
        {
            ci = new CultureInfo("fr-FR");
            getResources(ci);
        }

        /// <summary>
        /// Relabels the tray menu, the main menu and the panel controls from rm. Menu items are
        /// looked up by their designer Name strings. If a designer item is renamed without changing
        /// its key here, the indexer returns null and the assignment throws, which aborts
        /// MainForm_Load.
        /// </summary>
        private void getResources(CultureInfo ci)
        {

            CCNotifyIcon.Text = rm.GetString("CloudConnector", ci);
            CCNotifyIcon.BalloonTipTitle = rm.GetString("CloudConnector", ci);

            ccContextMenuStrip.Items["openCloudConnector"].Text = rm.GetString("OpenCloudConnector", ci);
            ccContextMenuStrip.Items["updateCloudConnector"].Text = rm.GetString("CloudConnectorUpdates", ci);
            ccContextMenuStrip.Items["updatePBM"].Text = rm.GetString("PBMUpdates", ci);
            ccContextMenuStrip.Items["settings"].Text = rm.GetString("Settings", ci);
            ccContextMenuStrip.Items["help"].Text = rm.GetString("Help", ci);
            ccContextMenuStrip.Items["exit"].Text = rm.GetString("Exit", ci);

            viewToolStripMenuItem.Text = rm.GetString("Menu", ci);
            viewToolStripMenuItem.DropDownItems["overviewToolStripMenuItem"].Text = rm.GetString("Main", ci);
            viewToolStripMenuItem.DropDownItems["checkUpdateForCloudConnectorToolStripMenuItem"].Text = rm.GetString("CloudConnectorUpdates", ci);
            viewToolStripMenuItem.DropDownItems["checkUpdateForPBMToolStripMenuItem"].Text = rm.GetString("PBMUpdates", ci);
            viewToolStripMenuItem.DropDownItems["helpToolStripMenuItem"].Text = rm.GetString("Help", ci);
            viewToolStripMenuItem.DropDownItems["exitToolStripMenuItem"].Text = rm.GetString("Exit", ci);
            viewToolStripMenuItem.DropDownItems["settingsToolStripMenuItem"].Text = rm.GetString("Settings", ci);
            viewToolStripMenuItem.DropDownItems["testPBMCommandsToolStripMenuItem"].Text = rm.GetString("PBMManualCommandEntry", ci);
            viewToolStripMenuItem.DropDownItems["testPMCommandsToolStripMenuItem"].Text = rm.GetString("PhotonMasterManualCommandEntry", ci);

            // Reads commandController.WebserviceURL, so the controller must already hold its URL
            // when the resources are loaded.
            lblServerUrl.Text = rm.GetString("ServerURLStatus", ci).Replace("{0}", commandController.WebserviceURL);
            btnDisconnect.Text = rm.GetString("Disconnect", ci);
            btnStartPBMTesting.Text = rm.GetString("StartPBMTesting", ci);
            btnStartPMTesting.Text = rm.GetString("StartPMTesting", ci);
            btnYes.Text = rm.GetString("Yes", ci);

            groupBox1.Text = rm.GetString("PhotonMasterBluetoothTest", ci);
            groupBox2.Text = rm.GetString("PhotonMasterTest", ci);
            groupBox3.Text = rm.GetString("User", ci);
            groupBox4.Text = rm.GetString("WebServiceURL", ci);
            groupBox5.Text = rm.GetString("CheckUpdateForCloudConnector", ci);
            groupBox7.Text = rm.GetString("CheckUpdateForPBM", ci);

            labelName.Text = rm.GetString("Name", ci);
            lblPassword.Text = rm.GetString("Password", ci);
            lblInputPMCommand.Text = rm.GetString("InputCommand", ci);
            lblPMOutput.Text = rm.GetString("Output", ci);
            lblPBMOutput.Text = rm.GetString("Output", ci);
            lblInputPBMCommand.Text = rm.GetString("InputCommand", ci);
            btnPBMYes.Text = rm.GetString("Yes", ci);
            btnPBMNo.Text = rm.GetString("No", ci);
            btnYes.Text = rm.GetString("Yes", ci);
            btnNo.Text = rm.GetString("No", ci);
            lblSettings.Text = rm.GetString("Settings", ci);

        }

        /// <summary>
        /// Clicking the window's close box only minimises the form and cancels the close, so the
        /// program stays in the tray. Other close reasons, such as Application.Exit from the exit
        /// menu or a system shutdown, go ahead.
        /// </summary>
        private void MainForm_FormClosing(Object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                WindowState = FormWindowState.Minimized;
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Minimising hides the taskbar button and shows the tray balloon; restoring brings the
        /// taskbar button back. The tray icon stays visible in both states.
        /// </summary>
        private void MainForm_Resize(object sender, EventArgs e)
        {
            if (FormWindowState.Minimized == WindowState)
            {
                ShowInTaskbar = false;
                CCNotifyIcon.Visible = true;
                CCNotifyIcon.BalloonTipText = rm.GetString("CloudConnectorStillWorking", ci);
                CCNotifyIcon.ShowBalloonTip(500);
            }
            else if (WindowState == FormWindowState.Normal)
            {
                CCNotifyIcon.Visible = true;
                ShowInTaskbar = true;
            }
        }

        /// <summary>
        /// Returns true only when hasInternetConnection holds and the web service test succeeds,
        /// and posts a status that names the part that failed. The property is read again at each
        /// step, so a network drop during the test still ends as NoInternet rather than
        /// NoWebService. Exceptions are logged and give false.
        /// </summary>
        private async Task<bool> checkConnection()
        {
            bool isConnectionReady = false;

            try
            {
                if (!(hasInternetConnection))
                {
                    logger.Info(MethodBase.GetCurrentMethod().Name + " Internet Not Connected.");
                    this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.NoInternet);

                    isConnectionReady = false;
                }
                else
                {
                    // Stored in the field, so onConnectionError and later code see the latest
                    // result.
                    hasWebServiceAccess = await commandController.testWebServiceConnectionAsync();
                    // One retry, made only while the network still looks up, so a single failed
                    // request does not by itself switch the status to NoWebService.
                    if (!hasWebServiceAccess && hasInternetConnection)
                    {
                        hasWebServiceAccess = await commandController.testWebServiceConnectionAsync();
                    }

                    // With the service unreachable, the status depends on the network check made
                    // after the test: NoWebService if the network is still up, NoInternet if it
                    // has gone.
                    if (!hasWebServiceAccess)
                    {
                        if (hasInternetConnection)
                        {
                            logger.Info(MethodBase.GetCurrentMethod().Name + " : Web Service Not Connected.");
                            this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.NoWebService);
                        }
                        else
                        {
                            logger.Info(MethodBase.GetCurrentMethod().Name + " Internet Not Connected.");
                            this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.NoInternet);
                        }

                        isConnectionReady = false;
                    }
                    else
                    {
                        // The service answered, but the network check is repeated so that a
                        // connection lost since the test is still reported as NoInternet.
                        if (hasInternetConnection)
                        {
                            logger.Info(MethodBase.GetCurrentMethod().Name + " : User  Authenticated not required.");

                            // ExportNotStarted is posted after ConnectionOK so that the export
                            // status label is reset along with the connection label.
                            hasWebServiceAccess = true;
                            this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.ConnectionOK);
                            this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.ExportNotStarted);
                            isConnectionReady = true;
                        }
                        else
                        {

                            logger.Info(MethodBase.GetCurrentMethod().Name + " Internet Not Connected.");
                            this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.NoInternet);
                            isConnectionReady = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }

            return isConnectionReady;
        }

        /// <summary>
        /// Runs on the UI thread through setStatus(StartService), or on a WMI thread from
        /// deviceCreationEvent. It checks for updates only while none is already known, starts the
        /// hourly PBM timer when a PBM is present, and announces at most one update. It then starts
        /// the command workflow if any device is attached.
        /// </summary>
        async private void startService()
        {
            try
            {
                // An update found earlier is not checked again: hasNewVersionCC never goes back to
                // false in this class.
                if (!hasNewVersionCC)
                {
                    hasNewVersionCC = await checkUpdateForCloudConnector();
                }

                // The firmware check and its timer need a PBM that answers; a PhotonMaster on its
                // own skips them.
                if (isPBMConnected)
                {
                    if (!hasNewVersionPBM)
                    {
                        hasNewVersionPBM = await checkUpdateForPBM();
                    }

                    startPBMUpdateTimer();
                }              

                if (hasNewVersionCC)
                {
                    this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.NewVersionCloudConnector);                    

                    if (!isStartViaStartup && isFirstCCUpdateCheck)
                    {
                        this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.displayCCUpdateAvailable);
                        isFirstCCUpdateCheck = false;
                    }
                }
                else if (hasNewVersionPBM)     
                {
                    // Reached only when no application update is pending, so an application update
                    // hides the firmware notice until it is dealt with.
                    this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.NewVersionPBM);

                    if (isFirstPBMUpdateCheck)
                    {
                        this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.displayPBMUpdateAvailable);
                        isFirstPBMUpdateCheck = false;
                    }                   
                }

                // The command workflow starts only with at least one device attached.
                if (isPBMConnected || isPMConnected)
                {
                    commandController.OnStart();
                    commandController.setStatus(true);
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Creates the five-second connection timer on first use and enables it. It disables both
        /// update timers while connectivity is being rechecked. The Elapsed handler is attached
        /// only at creation, so repeated calls never add a second handler.
        /// </summary>
        private void startCheckInternetConnectionTimer()
        {
            if (checkInternetConnectionTimer == null)
            {
                checkInternetConnectionTimer = new Timer();
                checkInternetConnectionTimer.Interval = 5000; //Every 5 seconds
                checkInternetConnectionTimer.Elapsed += checkInternetConnectionTimer_Elapsed;
            }
            // The interval is 5000 ms, so with AutoReset left at its default the handler fires
            // every five seconds until stopCheckInternetConnectionTimer disables it.
            if (!checkInternetConnectionTimer.Enabled)
                checkInternetConnectionTimer.Enabled = true;

            if (checkUpdateTimer != null && checkUpdateTimer.Enabled)
                checkUpdateTimer.Enabled = false;

            if (checkPBMUpdateTimer != null && checkPBMUpdateTimer.Enabled)
                checkPBMUpdateTimer.Enabled = false;
        }

        /// <summary>
        /// Counterpart of startCheckInternetConnectionTimer: stops the five-second polling and
        /// starts both hourly update timers, including the PBM one even when no PBM is attached.
        /// </summary>
        private void stopCheckInternetConnectionTimer()
        {
            if (checkInternetConnectionTimer != null && checkInternetConnectionTimer.Enabled)
                checkInternetConnectionTimer.Enabled = false;

            startCloudConnectorUpdateTimer();

            startPBMUpdateTimer();
        }

        /// <summary>
        /// Fires on a pool thread every five seconds while the program is offline or has no device.
        /// Once checkConnection succeeds and a device is known, it stops polling and asks the UI
        /// thread to start the service. If no device is known, the timer keeps running and the next
        /// tick tries again.
        /// </summary>
        async private void checkInternetConnectionTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            bool isConnectionReady = await checkConnection();
            if (isConnectionReady)
            {
                if (isPBMConnected || isPMConnected)
                {
                    stopCheckInternetConnectionTimer();

                    this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.StartService);
                }
            }
        }

        /// <summary>
        /// Created once and only enabled afterwards. startCheckInternetConnectionTimer and
        /// btnDisconnect_Click disable it, and stopCheckInternetConnectionTimer enables it again.
        /// </summary>
        private void startCloudConnectorUpdateTimer()
        {
            if (checkUpdateTimer == null)
            {
                //1 Hour and 1 Sec interval for checking update for Cloud Connector
                checkUpdateTimer = new Timer();
                checkUpdateTimer.Interval = 3600000 + 1000;
                checkUpdateTimer.Elapsed += checkUpdateTimer_Elapsed;
            }
            if (!checkUpdateTimer.Enabled)
                checkUpdateTimer.Enabled = true;
        }

        /// <summary>
        /// Runs on a pool thread; startCloudConnectorUpdateProcess posts all of its UI changes.
        /// </summary>
        private void checkUpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            startCloudConnectorUpdateProcess();
        }

        /// <summary>
        /// Same pattern as the application update timer, with a period two seconds over an hour.
        /// Device removal and the offline state disable it, and device arrival or
        /// stopCheckInternetConnectionTimer enable it.
        /// </summary>
        private void startPBMUpdateTimer()
        {
            if (checkPBMUpdateTimer == null)
            {
                //1 Hour and 2 Sec interval for checking update for PBM
                checkPBMUpdateTimer = new Timer();
                checkPBMUpdateTimer.Interval = 3600000 + 2000;
                checkPBMUpdateTimer.Elapsed += checkPBMUpdateTimer_Elapsed;
            }
            if (!checkPBMUpdateTimer.Enabled)
                checkPBMUpdateTimer.Enabled = true;
        }

        /// <summary>
        /// Runs on a pool thread every hour plus two seconds.
        /// </summary>
        private void checkPBMUpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            startPBMUpdateProcess(false);
        }

        /// <summary>
        /// Checks for new firmware only while a PBM answers, and posts NewVersionPBM or
        /// NoNewVersionPBM. Unlike startService, it never opens the firmware panel by itself.
        /// </summary>
        async private void startPBMUpdateProcess(bool isFirstPBMUpdateCheck)
        {
            try
            {
                if (pbmController.isConnected())
                {
                    bool newVersionAvail = await checkUpdateForPBM();
                    if (newVersionAvail)
                    {
                        this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.NewVersionPBM);
                    }
                    else
                    {
                        this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.NoNewVersionPBM);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Checks for a new application version, both hourly and on demand. At login, when
        /// isStartViaStartup is set, it only updates the menu text and balloon; otherwise it also
        /// switches to the update panel. It re-enables the hourly timer at the end, even after an
        /// error.
        /// </summary>
        async private void startCloudConnectorUpdateProcess()
        {
            try
            {
                bool isNewVersionAvailable = await checkUpdateForCloudConnector();
                if (isNewVersionAvailable)
                {
                    if (isStartViaStartup)
                    {
                        this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.NewVersionCloudConnector);
                    }
                    else
                    {
                        this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.displayCCUpdateAvailable);
                        this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.NewVersionCloudConnector);
                    }
                }
                else
                {
                    this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.NoNewVersionCloudConnector);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }

            if (checkUpdateTimer != null)
                checkUpdateTimer.Enabled = true;
        }

        /// <summary>
        /// Shows only the application update panel with its Yes and No buttons. The texts inside
        /// come from the NewVersionCloudConnector status, which callers post with it.
        /// </summary>
        private void displayCCUpdateAvailable()
        {
            btnYes.Visible = true;
            btnNo.Visible = true;
            panel5.Visible = true;
            panel4.Visible = false;
            panel1.Visible = false;
            panel2.Visible = false;
            panel3.Visible = false;            
            panel6.Visible = false;
        }

        /// <summary>
        /// Shows only the firmware update panel with its Yes and No buttons; the texts come from
        /// the NewVersionPBM status.
        /// </summary>
        private void displayPBMUpdateAvailable()
        {
            panel6.Visible = true;
            panel5.Visible = false;
            panel4.Visible = false;
            panel1.Visible = false;
            panel2.Visible = false;
            panel3.Visible = false;            
            btnPBMYes.Visible = true;
            btnPBMNo.Visible = true;
        }

        /// <summary>
        /// Fetches the latest application version record and compares the first three numbers of
        /// Application.ProductVersion with its Nums, most significant first. For example, 1.2.9
        /// against 1.3.0 first differs in the second number, 2 &lt; 3, so an update is reported;
        /// 1.3.0 against 1.3.0 reports none. A missing record, a non-numeric part, fewer than three
        /// parts or a failed call all give false.
        /// </summary>
        async private Task<bool> checkUpdateForCloudConnector()
        {
            bool hasNewVersion = false;

            try
            {

                String appVersionCCUri = "/cwds/services/userservice/getlatestappversion/CC/1";

                latestCCVersion = await commandController.getCCLatestVersionAsync(appVersionCCUri);

                if (latestCCVersion == null)
                {
                    hasNewVersion = false;
                }
                else
                {
                    // Saved even when no update is newer; btnYes_Click downloads from this
                    // address.
                    CloudConnectorDownloadUrl = latestCCVersion.downloadURL;

                    // A fourth version part, if present, is parsed but not compared.
                    int[] currentVersion = (Application.ProductVersion.Split('.')).Select(s => int.Parse(s)).ToArray();

                    if (currentVersion[0] < latestCCVersion.Nums[0] ||
                        (currentVersion[0] == latestCCVersion.Nums[0] && currentVersion[1] < latestCCVersion.Nums[1]) ||
                        (currentVersion[0] == latestCCVersion.Nums[0] && currentVersion[1] == latestCCVersion.Nums[1] && currentVersion[2] < latestCCVersion.Nums[2]))
                    {
                        hasNewVersion = true;
                    }
                    else
                    {
                        hasNewVersion = false;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }
            return hasNewVersion;
        }

        /// <summary>
        /// Fetches the latest firmware record, keeps its downloadURL, and compares it with the
        /// version the connected PBM reports, which has the form major.minor. The device major is
        /// compared with Nums[1] and the minor with Nums[2], so Nums[0] plays no part. Without a
        /// PBM, with an empty version or after any exception, the result is false.
        /// </summary>
        async private Task<bool> checkUpdateForPBM()
        {
            bool hasNewVersion = false;

            try
            {
                String PBMVersionUri = "/cwds/services/userservice/getlatestappversion/PBM/1";

                // The record is also kept in latestPBMVersion for setStatus and the flash log
                // messages.
                latestPBMVersion = await commandController.getPBMLatestVersionAsync(PBMVersionUri);

                if (latestPBMVersion == null)
                {
                    hasNewVersion = false;
                    return hasNewVersion;
                }


                PBMdownloadUrl = latestPBMVersion.downloadURL;

                if (pbmController.isConnected())
                {
                    currentVersion = pbmController.version;
                    if (!string.IsNullOrEmpty(currentVersion))
                    {
                        String[] ver = currentVersion.Split('.');
                        int major = 0;
                        int minor = 0;

                        // A version not split into exactly two parts leaves major and minor at 0,
                        // so any positive latest value then counts as newer.
                        if (ver.Length == 2)
                        {
                            major = int.Parse(ver[0]);

                            //PBM New Version Format A.PA
                            if (ver[1].Length == 2)
                            {
                                // Each minor character counts 0 to 9 for a digit and 10 upward for
                                // a capital letter; with two characters the first is weighted by
                                // 36. So 3.1B gives major 3, minor 1*36 + 11 = 47. A single
                                // character stands alone, so 3.B gives 11 and 3.7 gives 7.
                                minor = ((ver[1][0] < 'A') ? (ver[1][0] - '0') : (10 + (ver[1][0] - 'A'))) * 36
                                        + ((ver[1][1] < 'A') ? (ver[1][1] - '0') : (10 + (ver[1][1] - 'A')));
                            }
                            else
                            {
                                //PBM Old PBM Version Format A.P
                                minor = ((ver[1][0] < 'A') ? (ver[1][0] - '0') : (10 + (ver[1][0] - 'A')));
                            }
                        }

                        // Example: device 3.1B, which is (3, 47), against Nums[1]=3 and Nums[2]=48
                        // is older. Against Nums[1]=4 it is older whatever the minor.
                        if (major < latestPBMVersion.Nums[1] ||
                    (major == latestPBMVersion.Nums[1] && minor < latestPBMVersion.Nums[2]))
                        {
                            hasNewVersion = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }


            return hasNewVersion;
        }

        /// <summary>
        /// Starts an asynchronous download and returns at once. The target path is passed as
        /// UserState so that Completed knows which file arrived. The callers run on the UI thread,
        /// so WebClient raises ProgressChanged and Completed back on that thread.
        /// </summary>
        private void startDownloadProc(String url, String filePathAndName)
        {
            try
            {
                // The application progress bar serves both application and firmware downloads.
                pgbCCUpdate.Visible = true;

                WebClient webClient = new WebClient();
                webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(ProgressChanged);
                webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(Completed);

                webClient.DownloadFileAsync(new Uri(url), filePathAndName, filePathAndName);
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Runs on the UI thread; ProgressPercentage goes from 0 to 100, which matches the progress
        /// bar's range.
        /// </summary>
        private void ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            pgbCCUpdate.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Turns a finished download into an action chosen by the file name: the application setup
        /// file is launched and the program shuts down, and a pbm.hex file is flashed. Cancelled or
        /// failed downloads, and files shorter than 100 bytes, are rejected. Any error is logged
        /// and shown in whichever update panel is open, or in a message box, and a firmware failure
        /// is also sent to the web service's event log.
        /// </summary>
        private void Completed(object sender, AsyncCompletedEventArgs e)
        {
            // The path passed as UserState by startDownloadProc.
            String fileName = e.UserState.ToString();

            try
            {
                pgbCCUpdate.Visible = false;

                // A cancelled download has no Error, so an OperationCanceledException is thrown
                // instead to reach the same error display.
                if (e.Cancelled || e.Error != null)
                {
                    throw e.Error ?? new OperationCanceledException();
                }

                FileInfo fi = new FileInfo(fileName);
                // A file under 100 bytes is rejected before it is run or flashed.
                if(fi.Length < 100)
                {
                    throw new Exception("The specified file is not a valid hex file. " + fileName);
                }

                //If the procees is to install Cloud Connector
                if (fileName.Contains("\\CloudConnectorSetup.exe"))
                {
                    // The installer starts first, and OnStop and Application.Exit then end this
                    // program while the installer keeps running.
                    Process myProcess = new Process();
                    myProcess.StartInfo.FileName = fileName;
                    myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Maximized;
                    myProcess.Start();

                    OnStop();

                    Application.Exit();
                }
                else if (fileName.Contains("pbm.hex"))
                {
                    // Other file names pass through without any action or message.
                    flashPBM(fileName);
                }

            }
            catch(Exception ex)
            {
                logger.Error(ex.Message + "file : "+fileName, ex);

                String title = rm.GetString("UpdateFail", ci);
                String msg = rm.GetString("UpdateProcessError", ci);

                // The error goes to the panel the user is looking at, and that panel's Yes and No
                // buttons are hidden so the failed step cannot be repeated from it.
                if (panel5.Visible)
                {
                    label8.Text = title;
                    label9.Text = msg;
                    btnYes.Visible = false;
                    btnNo.Visible = false;
                }
                else if (panel6.Visible)
                {
                    lblPBMUpdateTitle.Text = title;
                    lblPBMUpdateContent.Text = msg;
                    btnPBMYes.Visible = false;
                    btnPBMNo.Visible = false;
                    try
                    {
                        // Reading the PBM ID can itself fail; its own try keeps such a failure
                        // from hiding the error already shown.
                        string comments = "Firmware version " + latestPBMVersion.appVersion + " has not been applied to PBM #"+pbmController.executeGetPBMID()+ " with firmware version " + currentVersion + " due to a system error: " + ex.Message;
                        logEvent("Firmware Update Failure", comments);
                    }catch(Exception ex1)
                    {
                        logger.Error(ex1.Message, ex1);
                    }
                }
                else{
                    MessageBox.Show(msg, title);
                }

            }
        }

        /// <summary>
        /// Flashes the downloaded hex file with the command workflow stopped, then judges the
        /// result by the device's state. A normal connection keeps the file as the backup image and
        /// logs success. A device back in PBM mode has its serial port reopened before the same
        /// success path. A device still in DFU mode gets the backup image instead, or only a
        /// relaunch if no backup exists, and the result is reported as reverted or as stuck in DFU.
        /// It runs on the UI thread and blocks it while the external tool works.
        /// </summary>
        private void flashPBM(string hexFile)
        {
            //Shuts off command timer
            commandController.onStop();

            // With neither a connection nor DFU mode, nothing is flashed and no status is posted.
            if (pbmController.isConnected() || pbmController.isDFUMode())
            {
                actualFlashProcess(hexFile);
                // A device still in DFU mode after the first pass gets a second full erase, flash
                // and launch cycle with the same file.
                if (pbmController.isDFUMode())
                {
                    actualFlashProcess(hexFile);
                }

                if (pbmController.isConnected())
                {
                    // Replace acts on the whole path, so ...\Cached Data\pbm.hex becomes
                    // ...\Cached Data\pbm_backup.hex, provided no folder name holds the lowercase
                    // letters pbm. The copy overwrites the previous backup, and the DFU recovery
                    // paths rely on this file.
                    File.Copy(hexFile, hexFile.Replace("pbm", "pbm_backup"), true);
                    this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.PBMUpdateSucceeded);

                    commandController.OnStart();

                    //sending log request for firmware update success
                    try
                    {

                        string comments = "Firmware version " + latestPBMVersion.appVersion + " has been applied to PBM #"+pbmController.executeGetPBMID() +" (old firmware version: " + currentVersion + ")";
                        logEvent("Firmware Update Success", comments);
                        // The next log message quotes the new version, until checkUpdateForPBM
                        // reads the device again.
                        currentVersion = latestPBMVersion.appVersion;
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex.Message, ex);
                    }

                }
                else if (pbmController.isPBMMode())
                {
                    // If the port does not open, no status is posted and the command workflow
                    // stays stopped.
                    if (pbmController.initSerialPort())
                    {
                        this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.PBMUpdateSucceeded);

                        commandController.OnStart();

                        //sending log request for firmware update success
                        try
                        {
                            string comments = "Firmware version " + latestPBMVersion.appVersion + " has been applied to PBM #" + pbmController.executeGetPBMID() + " (old firmware version: " + currentVersion + ")";
                            logEvent("Firmware Update Success", comments);
                            currentVersion = latestPBMVersion.appVersion;
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex.Message, ex);
                        }
                    }
                }
                else if (pbmController.isDFUMode())
                {
                    // The backup is the image saved after the last successful flash; flashing it
                    // returns the device to that firmware.
                    String backupFile = hexFile.Replace("pbm", "pbm_backup");

                    if(File.Exists(backupFile))
                    {
                        actualFlashProcess(backupFile);
                    }
                    else
                    {
                        // restart by hand
                        String processPath = Directory.GetCurrentDirectory() + "\\CloudConnectorUtility.exe";
                        // Without a backup, the device is only told to launch whatever image it
                        // holds.
                        var restartProcess = new Process
                        {
                            StartInfo =
                            {
                                FileName = processPath,
                                Arguments = "atmega32u2 launch",
                                WindowStyle = ProcessWindowStyle.Hidden
                            }
                        };

                        restartProcess.Start();
                    }             

                    // A connection after the recovery counts as a revert: the workflow restarts
                    // and the failure is logged.
                    if (pbmController.isConnected())
                    {
                        this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.PBMUpdateReverted);
                        commandController.OnStart();

                        //sending log request for firmware update Failure
                        try
                        {

                            string comments = "Firmware version " + latestPBMVersion.appVersion + " has not been applied to PBM #"+pbmController.executeGetPBMID()+ " with firmware version " + currentVersion + " due to a system error: PBM is in DFU mode";
                            logEvent("Firmware Update Failure", comments);
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex.Message, ex);
                        }
                    }
                    else
                    {
                        // Returns without restarting the command workflow, which flashPBM stopped
                        // at its start.
                        this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.PBMInDFUMode);
                        // Still in DFU mode, no way to process other commands
                        return;
                    }
                }
                else
                {
                    // The device is in neither state the code recognises after flashing, so it is
                    // reported as disconnected.
                    this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.PBMNotConnected);
                }
            }
        }

        /// <summary>
        /// Sends a fixed serial command to the PBM, then runs the external utility three times.
        /// Erase and flash are each waited for; launch is not. The fixed pauses add up to 7.5
        /// seconds (1500 + 1500 + 2500 + 2000 ms) on the calling thread, which is the UI thread.
        /// The progress bar is set to 10, 25, 40, 50, 75 and 100 between steps, then reset to 0 and
        /// hidden.
        /// </summary>
        private void actualFlashProcess(string hexFile)
        {
                lblPBMUpdateTitle.Text = rm.GetString("Upgrading", ci);
                lblPBMUpdateContent.Text = rm.GetString("UpgradingMessage", ci);
                pgbPBMUpdate.Visible = true;
                pgbPBMUpdate.Value = 10;
                // toolStripMenuItem3_Click sends the same fixed command before its own relaunch.
                String command = "06MA529\r";
                pbmController.executeCommand(command);
                Thread.Sleep(1500);
                pgbPBMUpdate.Value = 25;

                // The utility is looked up in the current working directory, not the executable's
                // folder, so Process.Start fails if the program was started with a different
                // working directory.
                String flashTool = Directory.GetCurrentDirectory() + "\\CloudConnectorUtility.exe";

                var erasePlugin = new Process
                {
                    StartInfo =
                    {
                        FileName = flashTool,
                        Arguments = "atmega32u2 erase --force",
                        WindowStyle = ProcessWindowStyle.Hidden
                    }
                };

                // --force is passed to the erase step, and the flash below waits for it to finish.
                erasePlugin.Start();

                erasePlugin.WaitForExit();

                pgbPBMUpdate.Value = 40;

                Thread.Sleep(1500);

                pgbPBMUpdate.Value = 50;

                // The file path is quoted, so paths with spaces, such as the Cached Data folder,
                // reach the utility as one argument.
                var flashProcess = new Process
                {
                    StartInfo =
                    {
                        FileName = flashTool,
                        Arguments = "atmega32u2 flash \"" + hexFile + "\" --suppress-bootloader-mem",
                        WindowStyle = ProcessWindowStyle.Hidden
                    }
                };

                flashProcess.Start();

                pgbPBMUpdate.Value = 75;

                flashProcess.WaitForExit();

                // Pause after the flash has exited, before the launch step.
                Thread.Sleep(2500);

                // restart by hand
                var restartProcess = new Process
                {
                    StartInfo =
                    {
                        FileName = flashTool,
                        Arguments = "atmega32u2 launch",
                        WindowStyle = ProcessWindowStyle.Hidden
                    }
                };

                // Not waited for. The bar reaches 100 and hides after two seconds, whether or not
                // the device has restarted.
                restartProcess.Start();

                pgbPBMUpdate.Value = 100;
                Thread.Sleep(2000);
                pgbPBMUpdate.Value = 0;
                pgbPBMUpdate.Visible = false;
            
        }

        /// <summary>
        /// Subscribes to every device change event. The EventType 2 query feeds deviceCreationEvent
        /// and the EventType 3 query feeds deviceRemovalEvent, each on a WMI thread. Any device
        /// change, not only the PBM's, therefore makes the code query the PBM state again.
        /// </summary>
        private void startComPortPBMMonitoring()
        {
            WqlEventQuery creationEventQuery = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2");
            deviceCreationWatcher = new ManagementEventWatcher(creationEventQuery);
            deviceCreationWatcher.EventArrived += new EventArrivedEventHandler(deviceCreationEvent);
            deviceCreationWatcher.Start();

            WqlEventQuery removalEventQuery = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 3");
            deviceRemovalWatcher = new ManagementEventWatcher(removalEventQuery);
            deviceRemovalWatcher.EventArrived += new EventArrivedEventHandler(deviceRemovalEvent);
            deviceRemovalWatcher.Start();
        }

        /// <summary>
        /// After a removal, or a start with no device, it resets the command workflow flags and
        /// runs startService for a full start. Otherwise it refreshes the PBM state. If the PBM is
        /// present, it reads the version, shows it, checks firmware, starts the hourly PBM timer
        /// and starts the workflow if stopped. If absent, it stops the PBM timer and the workflow.
        /// It runs on a WMI thread, so status changes are posted, while startService is called
        /// directly.
        /// </summary>
        private void deviceCreationEvent(object sender, EventArrivedEventArgs e)
        {
            // deviceRemoved is set by deviceRemovalEvent and by BackendWorkThread when no device
            // was found, and is cleared here.
            if (deviceRemoved)
            {
                logger.Debug("Device removed in previous step======================");
                deviceRemoved = false;
                noInitialConnection = false;
                commandController.commandTimer.Enabled = false;
                commandController.isRunning = false;
                isPBMConnected = pbmController.isConnected();
                startService();
            }
            else
            {
                // Any device arrival, even an unrelated one, ends up here and asks the PBM again.
                isPBMConnected = pbmController.isConnected();


                if (isPBMConnected || pbmController.isDFUMode())
                {
                    // Called before the firmware check, which reads pbmController.version.
                    pbmController.setVersion();
                    this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.PBMConnected);
                    startPBMUpdateProcess(isFirstPBMUpdateCheck);
                    startPBMUpdateTimer();
                    if (!commandController.isRunning)
                    {
                        commandController.OnStart();
                    }

                }
                else
                {
                    // The arrival was not a PBM: the firmware timer and the command workflow stop.
                    this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.PBMNotConnected);

                    if (checkPBMUpdateTimer != null && checkPBMUpdateTimer.Enabled)
                        checkPBMUpdateTimer.Enabled = false;

                    if (commandController.isRunning)
                    {
                        commandController.onStop();
                    }
                }
            }
        }

        /// <summary>
        /// Any device removal makes the code query the PBM again. If the PBM is gone and not in DFU
        /// mode, the serial port is closed, the PBM timer and the command workflow stop, and
        /// deviceRemoved makes the next arrival take the full startService path.
        /// </summary>
        private void deviceRemovalEvent(object sender, EventArrivedEventArgs e)
        {
            try
            {
                isPBMConnected = pbmController.isConnected();


                if (isPBMConnected || pbmController.isDFUMode())
                {
                    this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.PBMConnected);
                }
                else
                {
                    // The port is closed before any status is posted, so nothing tries to use a
                    // port whose device is gone.
                    pbmController.closeSerialPort();
                    this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.PBMNotConnected);

                    if (checkPBMUpdateTimer != null && checkPBMUpdateTimer.Enabled)
                        checkPBMUpdateTimer.Enabled = false;

                    if (commandController.isRunning)
                    {
                        commandController.onStop();

                    }
                    // Set even when onStop was not needed, and the workflow flags are cleared
                    // directly, so the controller is left stopped in every case.
                    deviceRemoved = true;
                    commandController.commandTimer.Enabled = false;
                    commandController.isRunning = false;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// WITHIN 2 makes WMI poll every two seconds for Win32_USBHub instances created or deleted.
        /// Any USB hub change makes the code read the PhotonMaster state again.
        /// </summary>
        private void startUsbPhotonMasterMonitoring()
        {
            
            WqlEventQuery insertQuery = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBHub'");
            usbInsertWatcher = new ManagementEventWatcher(insertQuery);
            usbInsertWatcher.EventArrived += new EventArrivedEventHandler(UsbDeviceInsertedEvent);
            usbInsertWatcher.Start();

            WqlEventQuery removeQuery = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBHub'");
            usbRemoveWatcher = new ManagementEventWatcher(removeQuery);
            usbRemoveWatcher.EventArrived += new EventArrivedEventHandler(UsbDeviceRemovedEvent);
            usbRemoveWatcher.Start();

            
        }

        /// <summary>
        /// isPMConnected is refreshed first because setPhotonMasterGoLED relies on it. The command
        /// workflow starts when the PhotonMaster is present and the workflow is idle.
        /// </summary>
        private void UsbDeviceInsertedEvent(object sender, EventArrivedEventArgs e)
        {
            isPMConnected = photonMasterController.isConnected;
            setPhotonMasterGoLED(true);
            
            
            if (isPMConnected)
            {
                if (!commandController.isRunning)
                {
                    commandController.OnStart();
                }
            }
            
        }

        /// <summary>
        /// The command workflow stops when the PhotonMaster is gone, whether or not a PBM is still
        /// attached.
        /// </summary>
        private void UsbDeviceRemovedEvent(object sender, EventArrivedEventArgs e)
        {
            isPMConnected = photonMasterController.isConnected;
            setPhotonMasterGoLED(true);
            
            
            if (!isPMConnected)
            {
                if (commandController.isRunning)
                {
                    commandController.onStop();
                }
            }
        }

        /// <summary>
        /// Uses the cached isPMConnected rather than asking the device, so callers must refresh it
        /// first. When connected, it sets the GO LED and shows the connected label; otherwise it
        /// shows only the not-connected label. The state argument affects only the LED.
        /// </summary>
        private void setPhotonMasterGoLED(bool state)
        {
            if (isPMConnected)
            {
                photonMasterController.setGoLED(state);
                this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.PhotonMasterConnected);                
            }
            else
            {
                this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.PhotonMasterNotConnected);
            }
        }

        /// <summary>
        /// Public entry for reporting a failed web call. It sorts the exception message by
        /// substrings into no internet, no web service, timeout or unauthorised, stops the command
        /// workflow and restarts the five-second connection timer. Both the status and the timer
        /// start go through BeginInvoke, so it can be called from any thread.
        /// </summary>
        public void onConnectionError(String message)
        {
            try
            {
                // Without a network, or with an empty message, the status is plain NoInternet and
                // hasWebServiceAccess is left unchanged.
                if (hasInternetConnection && !String.IsNullOrEmpty(message))
                {
                    // The message is matched in the order shown, and the first match wins. A
                    // message matching none of the texts falls to the final NoInternet branch,
                    // which also clears hasWebServiceAccess.
                    if (message.Contains("The underlying connection was closed: An unexpected error occurred on a receive.") ||
                        message.Contains("The remote name could not be resolved"))
                    {
                        this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.NoInternet);
                    }
                    else if (message.Contains("Unable to connect to the remote server") ||
                                message.Contains("Invalid URI: Invalid port specified"))
                    {
                        this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.NoWebService);
                        hasWebServiceAccess = false;
                    }
                    else if (message.Contains("The operation has timed out"))
                    {

                        this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.CloudConnectionTimeout);
                        hasWebServiceAccess = false;
                    }
                    else if (message.Contains("Unauthorized"))
                    {
                        this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.UserNotAuthenticated);
                        hasWebServiceAccess = false;
                    }
                    else
                    {
                        this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.NoInternet);
                        hasWebServiceAccess = false;
                    }
                }
                else
                {
                    this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.NoInternet);
                }
                // The workflow stops in every case. The connection timer will post StartService
                // again once checkConnection succeeds with a device present.
                commandController.onStop();
                this.BeginInvoke(mStartCheckInternetConnectionTimerDelgate);
            }
            catch(Exception ex)
            {
                logger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Dispatcher for every status, run on the UI thread; other threads post it with
        /// BeginInvoke. Most cases only set texts, icons and button visibility. StartService, the
        /// display cases and the PBM cases also run logic. Being async void, it returns to the
        /// caller at its first await, so code after a direct call may run before the NewVersionPBM
        /// or PBM connection cases have finished.
        /// </summary>
        async private void setStatus(CloudConnectorStatus connectionStatus)
        {
            switch (connectionStatus)
            {
                // StartService is routed through this dispatcher so that startService begins on
                // the UI thread even when a timer or the start-up thread asked for it.
                case CloudConnectorStatus.StartService:
                    startService();
                    break;
                case CloudConnectorStatus.InternetConnectionOK:
                    // Tray icons are read from the resources folder beside the executable each
                    // time a status is shown.
                    CCNotifyIcon.Icon = new Icon(Application.StartupPath + "\\resources\\CloudLogo.ico");                    
                    lblConnectionStatus.Text = rm.GetString("ConnectionStatus", ci).Replace("{0}", rm.GetString("Connected", ci));

                    break;
                case CloudConnectorStatus.ConnectionOK:
                    CCNotifyIcon.Icon = new Icon(Application.StartupPath + "\\resources\\CloudLogo.ico");                    
                    lblConnectionStatus.Text = rm.GetString("ConnectionStatus", ci).Replace("{0}", rm.GetString("Connected", ci));
                    txtWebServiceUrl.Enabled = false;
                    txtUserName.Enabled = false;
                    txtPassword.Enabled = false;
                    btnDisconnect.Visible = true;
                    btnConnect.Visible = true; 
                    lblSettingStatus.Visible = true;
                    break;
                // The offline statuses enable the settings fields again so the user can correct
                // the URL or credentials. The main label shows Connecting while the connection
                // timer retries.
                case CloudConnectorStatus.NoInternet:
                    CCNotifyIcon.Icon = new Icon(Application.StartupPath + "\\resources\\CloudDisconnected.ico");
                    lblConnectionStatus.Text = rm.GetString("ConnectionStatus", ci).Replace("{0}", rm.GetString("Connecting", ci)); ;
                    txtWebServiceUrl.Enabled = true;
                    txtUserName.Enabled = true;
                    txtPassword.Enabled = true;
                    btnDisconnect.Visible = false;
                    btnConnect.Visible = true;
                    lblSettingStatus.Text = rm.GetString("NoInternetConnection", ci);
                    lblSettingStatus.Visible = true;
                    break;

                // Posted only by btnDisconnect_Click. It looks like the offline statuses, but
                // nothing retries afterwards because every timer has been stopped.
                case CloudConnectorStatus.Disconnected:
                    CCNotifyIcon.Icon = new Icon(Application.StartupPath + "\\resources\\CloudDisconnected.ico");
                    lblConnectionStatus.Text = rm.GetString("ConnectionStatus", ci).Replace("{0}", rm.GetString("Connecting", ci)); ;
                    txtWebServiceUrl.Enabled = true;
                    txtUserName.Enabled = true;
                    txtPassword.Enabled = true;
                    btnDisconnect.Visible = false;
                    btnConnect.Visible = true;
                    lblSettingStatus.Text = rm.GetString("Disconnected", ci);
                    lblSettingStatus.Visible = true;
                    break;

                // Set when the network is up but the service does not answer; the settings label
                // asks the user to check the URL.
                case CloudConnectorStatus.NoWebService:
                    CCNotifyIcon.Icon = new Icon(Application.StartupPath + "\\resources\\CloudDisconnected.ico");                    
                    lblConnectionStatus.Text = rm.GetString("ConnectionStatus", ci).Replace("{0}", rm.GetString("Connecting", ci));
                    txtWebServiceUrl.Enabled = true;
                    txtUserName.Enabled = true;
                    txtPassword.Enabled = true;
                    btnDisconnect.Visible = false;
                    btnConnect.Visible = true;
                    lblSettingStatus.Text = rm.GetString("ErrorWebServiceUrl", ci);
                    lblSettingStatus.Visible = true;
                    break;
                // Posted by onConnectionError for timed-out web calls.
                case CloudConnectorStatus.CloudConnectionTimeout:
                    CCNotifyIcon.Icon = new Icon(Application.StartupPath + "\\resources\\CloudDisconnected.ico");                    
                    lblConnectionStatus.Text = rm.GetString("ConnectionStatus", ci).Replace("{0}", rm.GetString("Connecting", ci));
                    txtWebServiceUrl.Enabled = true;
                    txtUserName.Enabled = true;
                    txtPassword.Enabled = true;
                    btnDisconnect.Visible = false;
                    btnConnect.Visible = true;
                    lblSettingStatus.Text = rm.GetString("ErrorCloudConnectionTimeout", ci);
                    lblSettingStatus.Visible = true;
                    break;
                // Reads latestCCVersion.appVersion, so it must follow a
                // checkUpdateForCloudConnector call that fetched a record. btnNo_Click and the
                // update checks all post it after such a call.
                case CloudConnectorStatus.NewVersionCloudConnector:
                    CCNotifyIcon.BalloonTipText = rm.GetString("CloudConnectorRecommandedUpdate", ci);
                    ShowBalloonTip(connectionStatus);
                    ccContextMenuStrip.Items["updateCloudConnector"].Text = rm.GetString("CloudConnectorRecommandedUpdate", ci);
                    checkUpdateForCloudConnectorToolStripMenuItem.Text = rm.GetString("CloudConnectorRecommandedUpdate", ci);
                    label8.Text = rm.GetString("CloudConnectorUpdates", ci);
                    label9.Text = rm.GetString("NewVersionCloudConnector", ci).Replace("{0}", latestCCVersion.appVersion);
                    btnYes.Visible = true;
                    btnNo.Visible = true;
                    break;
                case CloudConnectorStatus.NoNewVersionCloudConnector:
                    CCNotifyIcon.BalloonTipText = rm.GetString("CloudConnectorStillWorking", ci);
                    ccContextMenuStrip.Items["updateCloudConnector"].Text = rm.GetString("CloudConnectorUpdates", ci);
                    checkUpdateForCloudConnectorToolStripMenuItem.Text = rm.GetString("CloudConnectorUpdates", ci);
                    label8.Text = rm.GetString("CloudConnectorUpdates", ci);
                    label9.Text = rm.GetString("CloudConnectorIsUpToDate", ci);
                    btnYes.Visible = false;
                    btnNo.Visible = false;
                    break;
                // Marks the tray and main menu entries and fills the firmware panel when an update
                // exists. The Yes and No buttons are shown only when a version record is
                // available.
                case CloudConnectorStatus.NewVersionPBM:
                    ccContextMenuStrip.Items["updatePBM"].Text = rm.GetString("PBMRecommandedUpdate", ci);
                    checkUpdateForPBMToolStripMenuItem.Text = rm.GetString("PBMRecommandedUpdate", ci);
                    CCNotifyIcon.BalloonTipText = rm.GetString("PBMRecommandedUpdate", ci);
                    ShowBalloonTip(connectionStatus);

                    // A NewVersionPBM posted before any successful firmware check fetches the
                    // record here.
                    if (latestPBMVersion == null)
                    {
                        String PBMVersionUri = "/cwds/services/userservice/getlatestappversion/PBM/1";

                        latestPBMVersion = await commandController.getPBMLatestVersionAsync(PBMVersionUri);
                    }

                    if (latestPBMVersion != null)
                    {
                        lblPBMUpdateTitle.Text = rm.GetString("PBMUpdates", ci);
                        lblPBMUpdateContent.Text = rm.GetString("NewVersionPBM", ci).Replace("{0}", latestPBMVersion.appVersion);
                        lblPBMUpdateContent.Text = rm.GetString("NewVersionPBM", ci).Replace("{0}", latestPBMVersion.appVersion);
                        btnPBMYes.Visible = true;
                        btnPBMNo.Visible = true;
                    }
                    else
                    {
                        // Workaround to fix a rare unhandled exception. Hasn't been reproduced yet but should not show a dialog
                        // or allow the user to update a version that doesn't exist.
                        changePanels("overview");
                    }
                    break;
                // Also used after a completed check to hide the Yes and No buttons.
                case CloudConnectorStatus.NoNewVersionPBM:
                    CCNotifyIcon.BalloonTipText = rm.GetString("CloudConnectorStillWorking", ci);
                    ccContextMenuStrip.Items["updatePBM"].Text = rm.GetString("PBMUpdates", ci);
                    checkUpdateForPBMToolStripMenuItem.Text = rm.GetString("PBMUpdates", ci);
                    lblPBMUpdateTitle.Text = rm.GetString("PBMUpdates", ci);
                    lblPBMUpdateContent.Text = rm.GetString("PBMIsUpToDate", ci);
                    btnPBMYes.Visible = false;
                    btnPBMNo.Visible = false;
                    break;
                // Puts the settings back into edit mode and shows the saved user name, or an empty
                // name when none is stored.
                case CloudConnectorStatus.UserNotAuthenticated:
                    lblConnectionStatus.Text = rm.GetString("ConnectionStatus", ci).Replace("{0}", rm.GetString("Connecting", ci));

                    if (user != null && !String.IsNullOrEmpty(user.UserName))
                    {
                        lblUserName.Text = rm.GetString("UserStatus", ci).Replace("{0}", user.UserName);
                    }
                    else
                    {
                        lblUserName.Text = rm.GetString("UserStatus", ci).Replace("{0}", "");
                    }

                    txtWebServiceUrl.Enabled = true;
                    txtUserName.Enabled = true;
                    txtPassword.Enabled = true;
                    btnConnect.Visible = true;
                    btnDisconnect.Visible = false;
                    lblSettingStatus.Text = rm.GetString("CredentialsInvalid", ci);
                    lblSettingStatus.Visible = true;
                    break;
                // PhotonMaster label only; the command workflow is started or stopped by the USB
                // handlers.
                case CloudConnectorStatus.PhotonMasterConnected:
                    lblPMStatus.Text = rm.GetString("PhotonMasterStatus", ci).Replace("{0}", rm.GetString("Connected", ci));
                    break;
                case CloudConnectorStatus.PhotonMasterNotConnected:
                    lblPMStatus.Text = rm.GetString("PhotonMasterStatus", ci).Replace("{0}", rm.GetString("NotConnected", ci));
                    break;
                // Enables the firmware update entries in both menus and hides the export menu
                // entry. It tells the controller a PBM is present and tests the web service before
                // returning.
                case CloudConnectorStatus.PBMConnected:
                    lblPBMStatus.Text = rm.GetString("PBMStatus", ci).Replace("{0}", rm.GetString("Connected", ci));
                    ccContextMenuStrip.Items["updatePBM"].Enabled = true;
                    checkUpdateForPBMToolStripMenuItem.Enabled = true;
                    toolStripMenuItem2.Visible = false;
                    commandController.setStatus(true);
                    await commandController.testWebServiceConnectionAsync();
                    break;
                // Resets the firmware menu texts, disables the firmware entries and hides the Yes
                // and No buttons, so no flash can start without a PBM.
                case CloudConnectorStatus.PBMNotConnected:
                    lblPBMStatus.Text = rm.GetString("PBMStatus", ci).Replace("{0}", rm.GetString("NotConnected", ci));
                    ccContextMenuStrip.Items["updatePBM"].Text = rm.GetString("PBMUpdates", ci);
                    checkUpdateForPBMToolStripMenuItem.Text = rm.GetString("PBMUpdates", ci);
                    ccContextMenuStrip.Items["updatePBM"].Enabled = false;
                    checkUpdateForPBMToolStripMenuItem.Enabled = false;
                    lblPBMUpdateContent.Text = rm.GetString("PleaseReconnectPBM", ci);
                    lblPBMUpdateTitle.Text = rm.GetString("PBMUpdates", ci);
                    btnPBMYes.Visible = false;
                    btnPBMNo.Visible = false;
                    toolStripMenuItem2.Visible = false;
                    commandController.setStatus(false);
                    await commandController.testWebServiceConnectionAsync();
                    break;
                case CloudConnectorStatus.PBMRefreshNotConnected:
                    lblPBMStatus.Text = rm.GetString("PBMStatus", ci).Replace("{0}", rm.GetString("NotConnected", ci));
                    lblPBMUpdateContent.Text = rm.GetString("PleaseReconnectPBM", ci);
                    lblPBMUpdateTitle.Text = rm.GetString("UpdateSuccessful", ci);
                    btnPBMYes.Visible = false;
                    btnPBMNo.Visible = false;
                    toolStripMenuItem2.Visible = false;
                    break;
                // Posted by flashPBM after a successful flash. Yes and No are hidden so the same
                // file is not flashed twice from the panel.
                case CloudConnectorStatus.PBMUpdateSucceeded:
                    lblPBMStatus.Text = rm.GetString("PBMStatus", ci).Replace("{0}", rm.GetString("Connected", ci));
                    lblPBMUpdateContent.Text = rm.GetString("UpdateDone", ci);
                    lblPBMUpdateTitle.Text = rm.GetString("UpdateSuccessful", ci);
                    btnPBMYes.Visible = false;
                    btnPBMNo.Visible = false;
                    break;
                // The title shows the version pbmController reports after the backup image was
                // flashed.
                case CloudConnectorStatus.PBMUpdateReverted:
                    lblPBMStatus.Text = rm.GetString("PBMStatus", ci).Replace("{0}", rm.GetString("Connected", ci));
                    lblPBMUpdateContent.Text = rm.GetString("UpdateFail", ci);
                    lblPBMUpdateTitle.Text = rm.GetString("UpdateReverted", ci).Replace("{0}", pbmController.version);
                    btnPBMYes.Visible = false;
                    btnPBMNo.Visible = false;
                    break;
                // Yes and No stay visible here, so the DFU branch of btnPBMYes_Click can be
                // reached from this panel.
                case CloudConnectorStatus.PBMInDFUMode:
                    lblPBMStatus.Text = rm.GetString("PBMStatus", ci).Replace("{0}", rm.GetString("NotConnected", ci));
                    lblPBMUpdateTitle.Text = rm.GetString("PossibleDFUMode", ci);
                    lblPBMUpdateContent.Text = rm.GetString("PBMInDFUMode", ci);
                    btnPBMYes.Visible = true;
                    btnPBMNo.Visible = true;
                    break;
                // The display cases only switch panels; they are posted separately so that the
                // panel opens after the status texts are set.
                case CloudConnectorStatus.displayCCUpdateAvailable:
                    displayCCUpdateAvailable();
                    break;
                case CloudConnectorStatus.displayPBMUpdateAvailable:
                    displayPBMUpdateAvailable();
                    break;
                // Each export case sets the label text but keeps the label hidden.
                case CloudConnectorStatus.ExportCompleted:
                    lblExportStatus.Text = rm.GetString("ExportStatus", ci).Replace("{0}", rm.GetString("Completed", ci));
                    lblExportStatus.Visible = false;
                    break;
                case CloudConnectorStatus.ExportInProgress:
                    lblExportStatus.Text = rm.GetString("ExportStatus", ci).Replace("{0}", rm.GetString("InProgress", ci));
                    lblExportStatus.Visible = false;
                    break;
                case CloudConnectorStatus.ExportNotCompleted:
                    lblExportStatus.Text = rm.GetString("ExportStatus", ci).Replace("{0}", rm.GetString("Error", ci));
                    lblExportStatus.Visible = false;
                    break;
                case CloudConnectorStatus.ExportNotStarted:
                    lblExportStatus.Text = rm.GetString("ExportStatus", ci).Replace("{0}", rm.GetString("NotStarted", ci));
                    lblExportStatus.Visible = false;
                    break;
                case CloudConnectorStatus.ExportCancelled:
                    lblExportStatus.Text = rm.GetString("ExportStatus", ci).Replace("{0}", rm.GetString("Cancelled", ci));
                    lblExportStatus.Visible = false;
                    break;

            }
        }

        /// <summary>
        /// Shows the balloon only while the form is minimised; callers must set BalloonTipText
        /// first.
        /// </summary>
        private void ShowBalloonTip(CloudConnectorStatus currentStatus)
        {
            if (WindowState == FormWindowState.Minimized)
            {
                CCNotifyIcon.ShowBalloonTip(500);
            }
        }

        /// <summary>
        /// Shuts the program down before exit. It stops and drops the command controller, stops all
        /// four WMI watchers, turns off the PhotonMaster GO LED, removes the tray icon and disposes
        /// the form. Both exit paths, the exit menu and the installer launch in Completed, call it
        /// before Application.Exit.
        /// </summary>
        protected void OnStop()
        {
            try
            {
                if (commandController != null)
                {

                    // onStop is called before the reference is cleared; afterwards any handler
                    // that still fires finds commandController null.
                    commandController.onStop();
                    commandController = null;
                }

                if (usbInsertWatcher != null)
                    usbInsertWatcher.Stop();

                if (usbRemoveWatcher != null)
                    usbRemoveWatcher.Stop();

                if (deviceCreationWatcher != null)
                {
                    deviceCreationWatcher.Stop();
                }

                if (deviceRemovalWatcher != null)
                {
                    deviceRemovalWatcher.Stop();
                }

                // The PhotonMaster field is cleared only when a device was connected, since the
                // LED can only be switched off then.
                if (photonMasterController != null && photonMasterController.isConnected)
                {
                    photonMasterController.setGoLED(false);
                    photonMasterController = null;
                }
                if (CCNotifyIcon != null)
                {
                    CCNotifyIcon.Visible = false;
                    CCNotifyIcon.Dispose();
                }

                // Lets queued window messages, such as the tray icon removal, run before the form
                // is disposed.
                Application.DoEvents();
                base.Dispose();                
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }
        }

        #endregion


        #region Log Events

        /// <summary>
        /// Posts one event log entry to the web service. The body is the EventLog object as
        /// indented JSON, with the timestamp in UTC milliseconds since the Unix epoch and fixed
        /// values for app name, category and initiator. Callers use it for firmware download and
        /// flash outcomes.
        /// </summary>
        async private void logEvent(String EventType, String Comments)
        {
            String eventLogBody = JsonConvert.SerializeObject(new EventLog()
            {
                appName = "Cloud Connector",
                appVersion = Application.ProductVersion,
                timestamp = (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds,
                eventType = EventType,
                eventCategory = "Standard",
                initiator = "User",
                initiatorCategory = "User",
                serviceURI = "",
                comments = Comments
            }, Formatting.Indented);

            // The service path is appended to the configured base URL exactly as typed in the
            // settings.
            String webServiceUrl = commandController.WebserviceURL + "/cwds/services/userservice/addeventlogentry";

            await commandController.MakeWebPostRequestAsync(webServiceUrl, eventLogBody);
        }

        /// <summary>
        /// Shape of the JSON event body. Json.NET uses the property names as written for the JSON
        /// keys, so renaming a property changes the body sent.
        /// </summary>
        public class EventLog
        {
            public string appName { get; set; }
            public string appVersion { get; set; }
            public Int64 timestamp { get; set; }
            public string eventType { get; set; }
            public string eventCategory { get; set; }
            public string initiator { get; set; }
            public string initiatorCategory { get; set; }
            public string serviceURI { get; set; }
            public string comments { get; set; }
        }

        #endregion

        /// <summary>
        /// Maps the two-character codes typed in the PhotonMaster test box to Protocol values,
        /// building a new dictionary on each call. Keys match exactly, so lowercase input such as
        /// 0a is rejected.
        /// </summary>
        private Dictionary<string, Protocol> getCommandSet()
        {
            return new Dictionary<string, Protocol>
                            {
                                { "00", Protocol.STATUS },
                                { "01", Protocol.COUNT },
                                { "02", Protocol.CLEAR },
                                { "03", Protocol.TURN_ON_PMT },
                                { "04", Protocol.TURN_OFF_PMT },
                                { "05", Protocol.GO_LED_ON },
                                { "06", Protocol.BEEP },
                                { "07", Protocol.GO_LED_OFF },
                                { "08", Protocol.VERSION },
                                { "09", Protocol.STOP_LED_ON },
                                { "0A", Protocol.STOP_LED_OFF },
                                { "4C", Protocol.DOOR_IS_OPEN }
                            };
        }


        #region Event Handlers

        #region System Buttons

        /// <summary>
        /// Runs one PhotonMaster test command typed by the user and shows its result. The device is
        /// initialised first. validateDoorOpenCommand then either answers a door query, refuses to
        /// act while the door is open, or lets the command run. Commands that switch something on
        /// report their result and switch it off again at once, and the GO LED is restored at the
        /// end.
        /// </summary>
        private void btnStartPMTesting_Click(object sender, EventArgs e)
        {
            txtPMResult.Text = String.Empty;
            String command = txtPMCommand.Text.Trim();

            // Only the dictionary lookup in the switch uses this copy; validatePMCommand builds
            // its own.
            Dictionary<string, Protocol> commandSet = getCommandSet();

            if (validatePMCommand(command))
            {                
                    // initialzeDevice and setupDeviceParameters run before the door check, which
                    // initialises the device a second time when the door is closed.
                    if (photonMasterController.initialzeDevice())
                    {
                        photonMasterController.setupDeviceParameters();
                    }
                // Continues only when validateDoorOpenCommand returns false, meaning the door
                // reads as closed and the command is not the door query itself.
                if (!validateDoorOpenCommand(command))
                {
                    switch (commandSet[command])
                    {
                        case Protocol.STATUS:
                            txtPMResult.Text = photonMasterController.getTemperatureRaw().ToString();
                            break;

                        case Protocol.COUNT:
                            txtPMResult.Text = photonMasterController.getPhotonCount().ToString();
                            break;

                        case Protocol.CLEAR:
                            txtPMResult.Text = photonMasterController.testClearPhotonCount().ToString();
                            break;

                        // The PMT is switched off again right after the result is read, so the
                        // test leaves it off.
                        case Protocol.TURN_ON_PMT:
                            txtPMResult.Text = photonMasterController.executeTurnOnPMT().ToString();
                            photonMasterController.turnOffPMT();
                            break;

                        case Protocol.TURN_OFF_PMT:
                            txtPMResult.Text = photonMasterController.executeTurnOffPMT().ToString();
                            break;

                        // The LED is switched off after the result is read, and
                        // setPhotonMasterGoLED turns it on again at the end of the method.
                        case Protocol.GO_LED_ON:
                            txtPMResult.Text = photonMasterController.executeSetGoLED(true).ToString();
                            photonMasterController.setGoLED(false);
                            break;

                        case Protocol.BEEP:
                            txtPMResult.Text = photonMasterController.executeBeep().ToString();
                            break;

                        case Protocol.GO_LED_OFF:
                            txtPMResult.Text = photonMasterController.executeSetGoLED(false).ToString();
                            break;

                        case Protocol.VERSION:
                            txtPMResult.Text = photonMasterController.getVersion();
                            break;

                        case Protocol.STOP_LED_ON:
                            txtPMResult.Text = photonMasterController.executeSetStopLED(true).ToString();
                            photonMasterController.setStopLED(false);
                            break;

                        case Protocol.STOP_LED_OFF:
                            txtPMResult.Text = photonMasterController.executeSetStopLED(false).ToString();
                            break;

                        default:
                            break;
                    }
                }
            }

            // Turn the PM Go LED back on and refresh the PM connection status
            setPhotonMasterGoLED(true);
        }

        /// <summary>
        /// A command is valid only if it is at least two characters and exactly one of the
        /// getCommandSet keys, so surrounding text or a lowercase letter fails.
        /// </summary>
        private bool validatePMCommand(String command)
        {
            bool isValidCommand = false;
            Dictionary<string, Protocol> commandSet = getCommandSet();

            if (command != String.Empty && command.Length > 1 && commandSet.Keys.Contains(command))
            {
                isValidCommand = true;
            }

            return isValidCommand;
        }

        /// <summary>
        /// Returns true when the caller must not send the command. For the door query it writes the
        /// answer to txtPMResult itself; for other commands it refuses while the door reads as
        /// open. It returns false, after initialising the device again, only when the door reads as
        /// closed. It expects a known key, as checked by validatePMCommand, because an unknown one
        /// throws KeyNotFoundException.
        /// </summary>
        private bool validateDoorOpenCommand(String command)
        {
            bool isValidDoorState = true;

            // The door query is answered here and never reaches the switch in the caller.
            if (getCommandSet()[command] == Protocol.DOOR_IS_OPEN)
            {
                photonMasterController.isDoorOpen();

                if (photonMasterController.isDoorOpen())
                {
                    txtPMResult.Text = "Door is Open!";
                }
                else
                {
                    txtPMResult.Text = "Door is Closed!";
                }


            }
            else if (!photonMasterController.isDoorOpen())
            {
                // A closed door lets the command go ahead, after the device has been initialised
                // again.
                if (photonMasterController.initialzeDevice())
                {
                    photonMasterController.setupDeviceParameters();
                }
                isValidDoorState = false;               
            }
            else
            {
                // Door open: the command is withheld and the message asks the user to close the
                // door.
                txtPMResult.Text = "Please connect the PM or close the door.";
            }

            return isValidDoorState;

        }

        /// <summary>
        /// Sends the typed PBM command with a carriage return appended. ShowSerialData shows the
        /// reply later and reads the same txtPMBCommand text to decide its layout, so the text
        /// should stay unchanged until the reply arrives.
        /// </summary>
        private void btnStartPBMTesting_Click(object sender, EventArgs e)
        {
            txtResult.Text = String.Empty;
            String command = txtPMBCommand.Text.Trim();
            logger.Debug(MethodBase.GetCurrentMethod().Name + "command::" + command);
            if (validatePBMCommand(command))
            {
                // The PBM command text is sent with a trailing carriage return; the export
                // commands are sent the same way.
                command = command + "\r";
                if (pbmController.isConnected())
                {
                    pbmController.executeCommand(command);
                }
                else
                {
                    txtResult.Text = rm.GetString("PleaseReconnectPBM", ci);
                }
            }
        }

        /// <summary>
        /// Accepts any command of at least three characters. The third character is what
        /// ShowSerialData switches on, so shorter input is rejected before that Substring call
        /// could fail.
        /// </summary>
        private bool validatePBMCommand(String command)
        {
            bool isValidCommand = false;
            if (command != String.Empty && command.Length > 2)
            {
                if (command.Substring(2, 1) == "M")
                {

                    isValidCommand = true;
                }
                else
                {
                    isValidCommand = true;
                }
            }

            return isValidCommand;
        }

        #endregion

        /// <summary>
        /// Delegate types for BeginInvoke, which runs status updates, serial display and the timer
        /// start on the UI thread.
        /// </summary>
        private delegate void SetStatusDelgate(CloudConnectorStatus connectionStatus);
        private delegate void ShowSerialDataDelgate(LccCommandEventArgs result);
        private delegate void StartCheckInternetConnectionTimerDelgate();

        #region Serial Data Handler

        //Serial Data that Reads Startup Data (SR, SS and SQ)
        //For any other Data, it uses LccCommand Workflow
        public void OnSerialDataReceived(object source, LccCommandEventArgs e)
        {
            // Posts to the UI thread because ShowSerialData writes to text boxes and changes the
            // export buffers, which are changed only on that thread.
            this.BeginInvoke(mShowSerialDataDelgate, e);
        }

        /// <summary>
        /// Handles each reply on the UI thread in one of two modes, chosen by whether txtPMBCommand
        /// holds text. With text, the reply belongs to a manual test or an export and is formatted
        /// by the third character of that command; during an export it also stores records and
        /// drives the request loop through count. With the box empty, the reply belongs to the
        /// background command workflow: it is shortened, stored on the controller's current
        /// command, and some fixed replies switch the command timer.
        /// </summary>
        private void ShowSerialData(LccCommandEventArgs result)
        {
            logger.Debug("inside serial data" + result.result);
            // The test is on the command box, not on the reply. Clearing the box sends every
            // following reply to the command workflow branch below.
            if (result != null && txtPMBCommand.Text != null && txtPMBCommand.Text.Trim() != "")
            {                
                try
                {
                    String command = txtPMBCommand.Text.Trim();
                    logger.Debug(command);
                    // Third character of the command last placed in the box, not of the reply.
                    String commandLetter = command.Substring(2, 1);

                    switch (commandLetter)
                    {
                        // Record replies of at least 32 bytes are shown with characters 0 to 6 as
                        // text, bytes 7 to 10 as two hex digits each, and the rest as text.
                        // Shorter replies are ignored.
                        case "S":
                            if (result.resultByte.Length >= 32)
                            {
                                txtResult.Text += Encoding.UTF8.GetString(result.resultByte, 0, 7)
                                                    + string.Format("{0:X2}", result.resultByte[7])
                                                    + string.Format("{0:X2}", result.resultByte[8])
                                                    + string.Format("{0:X2}", result.resultByte[9])
                                                    + string.Format("{0:X2}", result.resultByte[10])
                                                    + Encoding.UTF8.GetString(result.resultByte, 11, result.resultByte.Length - 11)
                                                    + "\r\n";

                                // Characters 3 to 6 are read as a hexadecimal record number and
                                // used as the sort key; 001A gives 26.
                                int dataNumber = int.Parse(Encoding.UTF8.GetString(result.resultByte, 3, 4), System.Globalization.NumberStyles.HexNumber);


                                // A repeated record number keeps the first copy.
                                if (!sortedResults.ContainsKey(dataNumber))
                                {
                                    sortedResults.Add(dataNumber, result.resultByte);

                                }
                            }
                            break;
                        // No length check here: a reply shorter than 11 bytes makes the byte
                        // indexing throw, and the catch below then reports a failed export.
                        case "Q":
                            logger.Debug(txtResult);
                            txtResult.Text += Encoding.UTF8.GetString(result.resultByte, 0, 7)
                                                + string.Format("{0:X2}", result.resultByte[7])
                                                + string.Format("{0:X2}", result.resultByte[8])
                                                + string.Format("{0:X2}", result.resultByte[9])
                                                + string.Format("{0:X2}", result.resultByte[10])
                                                + Encoding.UTF8.GetString(result.resultByte, 11, result.resultByte.Length - 11)
                                                + "\r\n";

                            break;
                        // Characters 3 to 6 of this reply are read as a hexadecimal number N, and
                        // count becomes N + 1. For 0002, count is 3, and the branch after the
                        // switch sends the first record request at once.
                        case "U":
                            txtResult.Text += result.result + "\r\n";
                             count = int.Parse(result.result.Substring(3, 4), System.Globalization.NumberStyles.HexNumber) + 1;
                            break;
                        // Same layout as the S case when at least 11 bytes arrive; shorter replies
                        // are shown raw.
                        case "R":
                            if (result.resultByte.Length >= 11)
                            {
                                txtResult.Text += Encoding.UTF8.GetString(result.resultByte, 0, 7)
                                                    + string.Format("{0:X2}", result.resultByte[7])
                                                    + string.Format("{0:X2}", result.resultByte[8])
                                                    + string.Format("{0:X2}", result.resultByte[9])
                                                    + string.Format("{0:X2}", result.resultByte[10])
                                                    + Encoding.UTF8.GetString(result.resultByte, 11, result.resultByte.Length - 11)
                                                    + "\r\n";
                            }
                            else
                            {
                                txtResult.Text += Encoding.UTF8.GetString(result.resultByte, 0, result.resultByte.Length);
                            }
                            break;
                        default:
                            txtResult.Text += result.result + "\r\n";
                            break;
                    }
                   
                    // Only an export, which the export menu starts by choosing its file, ends here.
                    if (count == 0 && exportFileName != null)
                    {


                        // i counts down, so the last record in key order sets isEndOfList before
                        // populateDataList handles it.
                        int i = sortedResults.Count();
                        // The CSV step runs for a fresh export (the menu resets initialCount to 0)
                        // or when the record count matches the previous pass. Otherwise the
                        // records are discarded, but the cleanup below still runs.
                        if (this.initialCount == 0 || this.initialCount == this.sortedResults.Count)
                        {
                            foreach (KeyValuePair<int, byte[]> entry in sortedResults)
                            {

                                logger.Debug(string.Format("Key: {0} and Value: {1}", entry.Key, entry.Value));


                                i--;
                                logger.Debug("counter" + i);

                                if (i == 0)
                                {
                                    isEndOfList = true;
                                }


                                // Records go to populateDataList in ascending record number order,
                                // which is what its grouping of calibration and measurement
                                // records relies on.
                                populateDataList(entry.Value);

                            }
                            // The port stays closed while the file is built; it is reopened at the
                            // end of the cleanup below.
                            pbmController.closeSerialPort();
                            logger.Debug("Count is 0. Port closed");



                            // ExpandoObject rows let CsvHelper take the column headers from the
                            // dictionary keys, including names with spaces and %, which could not
                            // be property names.
                            List<dynamic> data = new List<dynamic>();


                            foreach (PBMData p in pbmDataSet)
                            {
                                PBMData inhip = CalculateInhibPercent(p);

                                // The dictionary insertion order fixes the column order in the
                                // CSV.
                                dynamic dynTwoProperties = new ExpandoObject();
                                ((IDictionary<string, object>)dynTwoProperties).Add("Date", inhip.dateTime);
                                ((IDictionary<string, object>)dynTwoProperties).Add("Normal RLU", inhip.normalRLU);
                                ((IDictionary<string, object>)dynTwoProperties).Add("Bact Tox Blank", inhip.bactToxBlank);
                                ((IDictionary<string, object>)dynTwoProperties).Add("Bact Tox Ref", inhip.bactToxRef);
                                ((IDictionary<string, object>)dynTwoProperties).Add("Bact Tox Measurement", inhip.bactToxMeasurement);
                                ((IDictionary<string, object>)dynTwoProperties).Add("Bact Tox INHIB %", inhip.bactToxInhib);
                                ((IDictionary<string, object>)dynTwoProperties).Add("Chemi Tox Blank", inhip.chemToxBlank);
                                ((IDictionary<string, object>)dynTwoProperties).Add("Chemi Tox Ref", inhip.chemToxRef);
                                ((IDictionary<string, object>)dynTwoProperties).Add("Chemi Tox Measurement", inhip.chemToxMeasurement);
                                ((IDictionary<string, object>)dynTwoProperties).Add("Chemi Tox INHIB %", inhip.chemToxInhib);
                                // Rows without any reading are left out; isDataAvailable decides
                                // this.
                                if (isDataAvailable(inhip))
                                {
                                    data.Add(dynTwoProperties);
                                }
                                logger.Debug("Records added" + dynTwoProperties);
                            }
                            logger.Debug("this.initialCount" + this.initialCount);
                            logger.Debug("sortedResults.Count" + this.sortedResults.Count);

                            // The chosen file is overwritten. CsvHelper formats the values with
                            // InvariantCulture, whatever the user's locale.
                            using (var writer = new StreamWriter(exportFileName))
                            using (var csvWriter = new CsvWriter(writer, CultureInfo.InvariantCulture))
                            {
                                csvWriter.WriteRecords(data);
                                logger.Debug("Records written" + data);
                                // Remembered so that a later pass of the same loop writes only
                                // when it collects the same number of records.
                                this.initialCount = this.sortedResults.Count;
                            }


                        }
                        // The cleanup runs whether or not a file was written. It ends the export:
                        // exportFileName becomes null, so later replies are no longer treated as
                        // export data, and the port is reopened.
                        map.Clear();
                        pbmDataSet.Clear();
                        sortedResults.Clear();
                        bactToxBlank = null;
                        bactToxRef = null;
                        chemToxBlank = null;
                        chemToxRef = null;
                        exportFileName = null;
                        setStatus(CloudConnectorStatus.ExportCompleted);
                        pbmController.initSerialPort();
                    }
                    else if (count > 0)

                    {
                        // count > 0 means more records are expected: the next request is sent and
                        // count drops by one.
                        logger.Debug("Count is " + count);
                        // Tracing count 3 from the example above: requests go out after that reply
                        // and after the first two records, and the third record finds count at 0,
                        // which triggers the CSV step. So N + 1 records are collected.
                        commandExecutor();
                        count--;
                    }

                }
                catch (Exception eh)
                {
                    // Any failure abandons the export, including a bad hex number, a bad timestamp
                    // or a short reply. Buffers and calibration values are reset, the port is
                    // closed and reopened, and the status shows an error.
                    map.Clear();
                    pbmDataSet.Clear();
                    sortedResults.Clear();
                    bactToxBlank = null;
                    bactToxRef = null;
                    chemToxBlank = null;
                    chemToxRef = null;
                    exportFileName = null;
                    pbmController.closeSerialPort();
                    setStatus(CloudConnectorStatus.ExportNotCompleted);
                    pbmController.initSerialPort();
                    logger.Error(eh.Message, eh);
                }
            }
            else
            {
                logger.Debug("What is the stream data " + result.result);


                //This transformation is to make 17 Hex value data from PBM to 8 Hex Value Data (Required by uPC Dll)

                //Input Data : 05O2E        3       02E60D060B185E
                //Output Data: 05O2E        3       02E60D

                String transformedResult = null;

                // Null and replies shorter than 17 characters pass through unchanged; longer ones
                // keep characters 3 to 10.
                if (result.result != null && result.result.Length>=17)
                {
                    try
                {
                    transformedResult = result.result.Substring(3, 8);
                    logger.Debug("What is the transformed data " + transformedResult);
                }
                    catch (Exception)
                    {
                        transformedResult = result.result;
                    }
                }
                else
                {
                    transformedResult = result.result;
                }
                
                // Runs only while the controller has a current command. The reply is stored as its
                // read value, and the command is marked inactive before the special replies below
                // are checked.
                if (transformedResult != null && commandController != null && commandController.getCommandVO() != null)
                {
                    LccCommandVO lccCommandVO = commandController.getCommandVO();
                    lccCommandVO.readValue = transformedResult;
                    lccCommandVO.active = false;
                    commandController.storeCommand(lccCommandVO);
                    logger.Debug("readVal" + transformedResult);
                    if(transformedResult!=null)
                    {
                        // Three fixed replies clear prevCommand and return, so the command timer
                        // is neither stopped nor restarted for them. They are compared with the
                        // whole reply, including its trailing \r.
                        if (transformedResult == "05OEF9\r" || transformedResult == "05NIFC\r" || transformedResult == "05O3E7\r")
                        {
                            logger.Debug("Door open :"+ transformedResult);
                            commandController.prevCommand = null;
                            return;
                        }
                    }
                    // This fixed reply stops the command timer. It stays off until another reply,
                    // a device event or an action elsewhere enables it again.
                    if (transformedResult != null && transformedResult == "05O1E5\r")
                    {
                        commandController.commandTimer.Enabled = false;
                        commandController.commandTimer.Stop();
                        logger.Debug("Command timer turned off");
                        return;
                    }
                    // This fixed reply restarts the command timer and closes the serial port.
                    if (transformedResult!=null && transformedResult == "05O2E6\r")
                    {
                        commandController.commandTimer.Enabled = true;
                        logger.Debug("Command timer turned on");
                        pbmController.closeSerialPort();
                        return;
                    }
                    // Any other reply of full length restarts the command timer; short replies
                    // that are not recognised leave it as it is.
                    if (result.result.Length >= 17)
                    {
                        commandController.commandTimer.Enabled = true;
                        logger.Debug("Command timer turned on");
                    }
                }
                
            }
        }

        /// <summary>
        /// True when at least one reading field of the row is non-empty; dateTime and the
        /// inhibition percentages are not considered. A row created by a calibration record alone,
        /// whose value went to the form fields instead, therefore stays out of the CSV.
        /// </summary>
        private bool isDataAvailable(PBMData pbmData)
        {
            bool isDataPresent = false;
            if (pbmData.bactToxBlank != null && pbmData.bactToxBlank != "")
            {
                isDataPresent = true;
            }
            else if (pbmData.bactToxMeasurement != null && pbmData.bactToxMeasurement != "")
            {
                isDataPresent = true;
            }
            else if (pbmData.bactToxRef != null && pbmData.bactToxRef != "")
            {
                isDataPresent = true;
            }
            else if (pbmData.chemToxBlank != null && pbmData.chemToxBlank != "")
            {
                isDataPresent = true;
            }
            else if (pbmData.chemToxMeasurement != null && pbmData.chemToxMeasurement != "")
            {
                isDataPresent = true;
            }
            else if (pbmData.chemToxRef != null && pbmData.chemToxRef != "")
            {
                isDataPresent = true;
            }
            else if (pbmData.normalRLU != null && pbmData.normalRLU != "")
            {
                isDataPresent = true;
            }
            return isDataPresent;
        }
        #endregion
        /// <summary>
        /// Applies the URL and credentials typed in settings, then tests connectivity. On success
        /// it saves them through helper and either starts the service, when a device is present, or
        /// starts polling for one; the Connect button is then swapped for Disconnect. A second web
        /// service test afterwards saves the URL whenever the service answers, even if
        /// checkConnection failed on the network check.
        /// </summary>
        async private void btnConnect_Click(object sender, EventArgs e)
        {
            try
            {
                // The controller's URL changes before the test, so the test reaches the newly
                // typed address; it is not reverted if the test fails.
                commandController.WebserviceURL = txtWebServiceUrl.Text;
                lblServerUrl.Text = rm.GetString("ServerURLStatus", ci).Replace("{0}", commandController.WebserviceURL);

                // With no saved credentials, a new User object is created here, so
                // helper.LogUserCredential always receives one.
                if (user == null)
                {
                    user = new User();
                }

                user.UserName = txtUserName.Text;
                user.Password = txtPassword.Text;
                lblUserName.Text = rm.GetString("UserStatus", ci).Replace("{0}", user.UserName);
                
                // checkConnection posts its own status, so failures need no extra message here.
                bool isConnectionReady = await checkConnection();

                if (isConnectionReady)
                {
                    // Credentials and URL are saved only after a successful check, so a failed
                    // attempt does not replace the stored values.
                    helper.LogUserCredential(user);
                    helper.LogWebServiceUrl(commandController.WebserviceURL);

                    // The service starts only with a device attached; without one, the five-second
                    // timer waits for checkConnection to succeed with a device present.
                    if (isPBMConnected || isPMConnected)
                    {
                        if (checkInternetConnectionTimer != null && checkInternetConnectionTimer.Enabled)
                            checkInternetConnectionTimer.Enabled = false;

                        this.BeginInvoke(mSetStatusDelgate, CloudConnectorStatus.StartService);
                    }
                    else
                        startCheckInternetConnectionTimer();


                    btnConnect.Visible = false;
                    btnDisconnect.Visible = true;
                }
                bool isWebServiceReady = await commandController.testWebServiceConnectionAsync();
                if (isWebServiceReady)
                {
                    helper.LogWebServiceUrl(commandController.WebserviceURL);
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }
        }


        /// <summary>
        /// Stops the command workflow and all three timers, so nothing reconnects until Connect is
        /// pressed or a device event starts the workflow again.
        /// </summary>
        private void btnDisconnect_Click(object sender, EventArgs e)
        {
            try
            {
                commandController.onStop();

                if (checkInternetConnectionTimer != null && checkInternetConnectionTimer.Enabled)
                    checkInternetConnectionTimer.Enabled = false;

                if (checkPBMUpdateTimer != null && checkPBMUpdateTimer.Enabled)
                    checkPBMUpdateTimer.Enabled = false;


                if (checkUpdateTimer != null && checkUpdateTimer.Enabled)
                    checkUpdateTimer.Enabled = false;

                // Called directly because this handler already runs on the UI thread.
                setStatus(CloudConnectorStatus.Disconnected);
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }
        }

        #region Notify Icon Handlers

        /// <summary>
        /// A left click restores the window; a right click is left to the context menu attached in
        /// InitializeComponent.
        /// </summary>
        private void CCNotifyIcon_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                this.Show();
                WindowState = FormWindowState.Normal;
            }
        }

        #endregion


        /// <summary>
        /// Accepts the application update. It stops the connection timer, which also starts the
        /// hourly update timers, and the command workflow, then downloads the installer into the
        /// Cached Data folder under Config.DataFolder. Completed runs the installer when it
        /// arrives. The download address is the one kept by the last checkUpdateForCloudConnector.
        /// </summary>
        private void btnYes_Click(object sender, EventArgs e)
        {

            stopCheckInternetConnectionTimer();
            commandController.onStop();

            // Completed recognises this file by the \CloudConnectorSetup.exe part of the path, so
            // the name must stay the same.
            String fileName = BusinessClasses.Config.DataFolder + "\\Cached Data\\CloudConnectorSetup.exe";

            startDownloadProc(CloudConnectorDownloadUrl, fileName);

        }

        /// <summary>
        /// Declines the update: returns to the overview and posts NewVersionCloudConnector again,
        /// so the menu entries and balloon still show that an update is available.
        /// </summary>
        private void btnNo_Click(object sender, EventArgs e)
        {
            changePanels("overview");
            setStatus(CloudConnectorStatus.NewVersionCloudConnector);

        }

        /// <summary>
        /// Accepts a firmware update. In the device's normal PBM mode it logs the start and
        /// downloads the hex file, and Completed flashes it. In DFU mode it first relaunches the
        /// device; after two seconds, if still in DFU, it flashes the cached or backup hex
        /// directly, and if still in DFU after that, it downloads the file again. Both branches
        /// first stop the connection timer and the command workflow.
        /// </summary>
        private void btnPBMYes_Click(object sender, EventArgs e)
        {
            // Completed flashes any downloaded file whose path contains pbm.hex, so this name and
            // the backup name derived from it must stay in step.
            string fileName = BusinessClasses.Config.DataFolder + "\\Cached Data\\pbm.hex";

            stopCheckInternetConnectionTimer();
            commandController.onStop();
            // latestPBMVersion must be set before this point. If it is null, or reading the PBM ID
            // fails, the empty catch ends the click without a download or a message.
            if (pbmController.isPBMMode())
            {
                try
                {
                    string appVersion = latestPBMVersion.appVersion;
                    string id = pbmController.executeGetPBMID();

                    //sending log request for firmware download initiation
                    try
                    {
                        // Each log call has its own empty catch, so a failed log never stops the
                        // download.
                        logEvent("Firmware Download Initiation Success", "Firmware #" + appVersion + " download for PBM #" + id + " was initiated.");
                    }
                    catch (Exception ) { }
                    startDownloadProc(PBMdownloadUrl, fileName);
                    //sending log request for firmware download success
                    try
                    {
                        logEvent("Firmware Download Success", "Firmware #" + appVersion + " has been downloaded for PBM #" + id);
                    }
                    catch (Exception ) { }


                }
                catch (Exception )
                {

                }
            }
            else if (pbmController.isDFUMode())
            {
                //Restart PBM
                String processPath = Directory.GetCurrentDirectory() + "\\CloudConnectorUtility.exe";
                var restartProcess = new Process
                {
                    StartInfo =
                    {
                        FileName = processPath,
                        Arguments = "atmega32u2 launch",
                        WindowStyle = ProcessWindowStyle.Hidden
                    }
                };

                restartProcess.Start();

                // Still it is in DFU mode... try to program
                Thread.Sleep(2000);
                // Prefers the last downloaded file, and falls back to the backup copy made after
                // the last successful flash.
                if(pbmController.isDFUMode())
                {
                    if (File.Exists(fileName))
                    {
                        actualFlashProcess(fileName);
                    }
                    else if(File.Exists(fileName.Replace("pbm", "pbm_backup")))
                    {
                        actualFlashProcess(fileName.Replace("pbm", "pbm_backup"));
                    }
                }
                // Still in DFU after the direct flash: a fresh download starts, and Completed
                // flashes it.
                if (pbmController.isDFUMode())
                {
                    try
                    {
                        string appVersion = latestPBMVersion.appVersion;
                        string id = pbmController.executeGetPBMID();

                        //sending log request for firmware download initiation
                        try
                        {
                            logEvent("Firmware Download Initiation Success", "Firmware #" + appVersion + " download for PBM #" + id + " was initiated.");
                        }
                        catch (Exception ) { }


                        startDownloadProc(PBMdownloadUrl, fileName);

                        //sending log request for firmware download success
                        try
                        {
                            logEvent("Firmware Download Success", "Firmware #" + appVersion + " has been downloaded for PBM #" + id);
                        }
                        catch (Exception ) { }
                    }
                    catch (Exception )
                    {

                    }
                }

            }
        }

        /// <summary>
        /// Declines the firmware update: returns to the overview and posts NewVersionPBM again, so
        /// the menus still show that an update is available.
        /// </summary>
        private void btnPBMNo_Click(object sender, EventArgs e)
        {
            changePanels("overview");
            setStatus(CloudConnectorStatus.NewVersionPBM);
        }

        /// <summary>
        /// Opens the window and passes the clicked item's Name to changePanels, so the tray item
        /// names double as panel keys.
        /// </summary>
        private void ccContextMenuStrip_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            this.Show();
            WindowState = FormWindowState.Normal;
            changePanels(e.ClickedItem.Name);
        }

        /// <summary>
        /// Shows one panel for the given key and hides the rest: panel1 for the overview, panel2
        /// for settings, panel3 for PBM tests, panel4 for PhotonMaster tests, panel5 for
        /// application updates and panel6 for firmware updates. The two update keys refresh their
        /// result first and await it, so the panel appears after the web call. exit shuts the
        /// program down. Keys with no case, such as help, change nothing.
        /// </summary>
        async private void changePanels(String itemMenu)
        {
            String clickedItem = itemMenu;
            switch (clickedItem)
            {
                case "openCloudConnector":
                case "overview":
                    panel1.Visible = true;
                    panel2.Visible = false;
                    panel3.Visible = false;
                    panel4.Visible = false;
                    panel5.Visible = false;
                    panel6.Visible = false;
                    break;
                case "TestPBMCommands":
                    panel3.Visible = true;
                    panel1.Visible = false;
                    panel2.Visible = false;
                    panel4.Visible = false;
                    panel5.Visible = false;
                    panel6.Visible = false;
                    break;
                case "TestPMCommands":
                    panel4.Visible = true;
                    panel1.Visible = false;
                    panel2.Visible = false;
                    panel3.Visible = false;
                    panel5.Visible = false;
                    panel6.Visible = false;
                    break;
                // Runs a fresh check on every request, so the panel always shows the current
                // result instead of a cached flag.
                case "updateCloudConnector":
                    if (await checkUpdateForCloudConnector())
                    {
                        setStatus(CloudConnectorStatus.NewVersionCloudConnector);
                    }
                    else
                    {
                        setStatus(CloudConnectorStatus.NoNewVersionCloudConnector);
                    }

                    panel5.Visible = true;
                    panel4.Visible = false;
                    panel1.Visible = false;
                    panel2.Visible = false;
                    panel3.Visible = false;
                    panel6.Visible = false;
                    break;
                // What the firmware panel shows depends on the device's state: a version check
                // when connected, a DFU notice with Yes and No in DFU mode, or a reconnect message
                // otherwise.
                case "updatePBM":
                    if (pbmController.isConnected())
                    {
                        if (await checkUpdateForPBM())
                        {
                            setStatus(CloudConnectorStatus.NewVersionPBM);
                        }
                        else
                        {
                            setStatus(CloudConnectorStatus.NoNewVersionPBM);
                        }
                    }
                    else if (pbmController.isDFUMode())
                    {
                        setStatus(CloudConnectorStatus.PBMInDFUMode);
                    }
                    else
                    {
                        setStatus(CloudConnectorStatus.PBMNotConnected);
                    }

                    panel6.Visible = true;
                    panel5.Visible = false;
                    panel4.Visible = false;
                    panel1.Visible = false;
                    panel2.Visible = false;
                    panel3.Visible = false;
                    break;

                case "settings":
                    if (commandController.WebserviceURL != null)
                    {
                        txtWebServiceUrl.Text = commandController.WebserviceURL;
                    }

                    // The Restart button is enabled only while the PBM is in DFU mode, and its
                    // handler relaunches the device.
                    if (pbmController.isDFUMode())
                    {
                        btnRestart.Enabled = true;
                    }
                    else
                    {
                        btnRestart.Enabled = false;
                    }

                    panel2.Visible = true;
                    panel1.Visible = false;
                    panel3.Visible = false;
                    panel4.Visible = false;
                    panel5.Visible = false;
                    panel6.Visible = false;
                    break;

                // OnStop runs before Application.Exit, so the FormClosing handler lets this close
                // go ahead.
                case "exit":
                    OnStop();
                    Application.Exit();
                    break;
            }
        }


        #endregion

        #region Menu Strip Handlers

        /// <summary>
        /// The main menu handlers route to changePanels with keys of their own for the test panels
        /// and the same keys as the tray menu for the others.
        /// </summary>
        private void overviewToolStripMenuItem_Click(object sender, EventArgs e)
        {
            changePanels("overview");
        }

        private void testPBMCommandsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            changePanels("TestPBMCommands");
        }

        private void testPMCommandsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            changePanels("TestPMCommands");
        }

        private void checkUpdateForCloudConnectorToolStripMenuItem_Click(object sender, EventArgs e)
        {
            changePanels("updateCloudConnector");

        }

        private void checkUpdateForPBMToolStripMenuItem_Click(object sender, EventArgs e)
        {
            changePanels("updatePBM");
        }

        private void settingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            changePanels("settings");
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            changePanels("exit");
        }

        #endregion

        private void btnLogout_Click(object sender, EventArgs e)
        {
            panel1.Visible = true;
            panel2.Visible = false;
            panel3.Visible = false;
            panel4.Visible = false;
            panel5.Visible = false;
            panel6.Visible = false;

            commandController.onStop();

            txtUserName.Text = "";
            txtPassword.Text = "";
            user.UserName = "";
            user.Password = "";
            helper.LogUserCredential(user);

            CCNotifyIcon.Visible = true;

            setStatus(CloudConnectorStatus.UserNotAuthenticated);
        }

        /// <summary>
        /// InitializeComponent sets Checked before attaching this handler, so the box starts ticked
        /// without this running. The level stays as the log4net configuration set it until the user
        /// toggles the box.
        /// </summary>
        private void chkLoggingDebug_CheckedChanged(object sender, EventArgs e)
        {
            if (chkLoggingDebug.Checked)
            {

                setLoggerLevel(Level.Debug);

            }
            else
            {
                setLoggerLevel(Level.Info);
            }
        }

        /// <summary>
        /// Runs the utility's launch command without waiting for it; the settings panel enables
        /// this button only while the PBM is in DFU mode.
        /// </summary>
        private void btnRestart_Click(object sender, EventArgs e)
        {
            String flashTool = Directory.GetCurrentDirectory() + "\\CloudConnectorUtility.exe";

            var restartProcess = new Process
            {
                StartInfo =
                    {
                        FileName = flashTool,
                        Arguments = "atmega32u2 launch",
                        WindowStyle = ProcessWindowStyle.Hidden
                    }
            };

            restartProcess.Start();
        }

        /// <summary>
        /// Starts a CSV export. After a file is chosen, it puts a fixed first-step command in
        /// txtPMBCommand and sends it. The text box matters: ShowSerialData reads it to route the
        /// reply to the U case, which sets count, and a non-null exportFileName marks the following
        /// replies as export data.
        /// </summary>
        private void toolStripMenuItem2_Click(object sender, EventArgs e)
        {
            // A reset count makes the first CSV pass write whatever number of records it collects.
            initialCount = 0;
            setStatus(CloudConnectorStatus.ExportInProgress);
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "CSV file|*.csv";
            sfd.Title = "Save a CSV File";
            // Cancelling leaves exportFileName as it was and reports a cancelled export without
            // sending anything.
            if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
            {
                setStatus(CloudConnectorStatus.ExportCancelled);
                return;

            }
            // An empty name leaves exportFileName unset, so the replies are shown but no file is
            // written.
            if (sfd.FileName != "")
            {
                exportFileName = sfd.FileName;
            }


            txtResult.Text = String.Empty;
            String command = "04UB9";
            txtPMBCommand.Text = command;
           

            // The fixed command always passes validatePBMCommand, since it has more than two
            // characters.
            if (validatePBMCommand(command))
            {
                command = command + "\r";
                if (pbmController.isConnected())
                {

                    pbmController.executeCommand(command);
                }
                else
                {
                    txtResult.Text = rm.GetString("PleaseReconnectPBM", ci);
                }
                logger.Debug("End of method toolStripMenuItem2_Click command");
            }
        }

        /// <summary>
        /// Sends the record request used for every step of the export loop after the first. It
        /// writes its command into txtPMBCommand, so the reply is handled by the S case. It clears
        /// txtResult each time, so the box only shows replies since the last request.
        /// </summary>
        private void commandExecutor()
        {
            txtResult.Text = String.Empty;
            String command = "04SB7";
            txtPMBCommand.Text = command;

            if (validatePBMCommand(command))
            {
                command = command + "\r";
                if (pbmController.isConnected())
                {

                    // The connection flag is refreshed on every request of the loop.
                    isPBMConnected = pbmController.isConnected();
                    pbmController.executeRLUCommand(command);
                }
                else
                {
                    txtResult.Text = rm.GetString("PleaseReconnectPBM", ci);
                }
                logger.Debug("End of method commandExecutor command");
            }
        }
        /// <summary>
        /// Turns one export record of 32 bytes or more into part of a CSV row. Byte 8, as two hex
        /// digits, is mapped by helper.getRluType to a record type; characters 11 to 18 are the
        /// reading and characters 19 to 30 a yyMMddHHmmss timestamp. Normal RLU records make a row
        /// of their own, while Bact Tox and Chemi Tox records share the Tox key, so one row
        /// collects the values of both kinds. A row moves to pbmDataSet when its RLU value arrives,
        /// when both measurements are in, or at the last record of the list.
        /// </summary>
        private void populateDataList(byte[] resultByte)
        {
            try
            {


                if (resultByte.Length >= 32)
                {
                    //11 Bytes of Artificial Range Information from Uc has to be subtracked
                    txtResult.Text += Encoding.UTF8.GetString(resultByte, 0, 7)
                                        + string.Format("{0:X2}", resultByte[7])
                                        + string.Format("{0:X2}", resultByte[8])
                                        + string.Format("{0:X2}", resultByte[9])
                                        + string.Format("{0:X2}", resultByte[10])
                                        + Encoding.UTF8.GetString(resultByte, 11, resultByte.Length - 11)
                                        + "\r\n";

                    // The type name decides everything below, and the string comparisons that
                    // follow must match the names getRluType returns exactly.
                    string nextType = helper.getRluType(string.Format("{0:X2}", resultByte[8]));
                    this.nextType = nextType;
                    // The reading is the eight characters after the four hex-formatted bytes; its
                    // leading spaces are trimmed further down.
                    string value = Encoding.UTF8.GetString(resultByte, 11, 8);
                    string dateTime = DateTime.Now.ToString();

                    logger.Debug("value" + value);
                    PBMData pbmData = new PBMData();
                    //If the data comes back after "Bact Tox"  measurement without Chem data, it has to be persisted
                    if (!nextType.Contains("Normal RLU") && isBactMeasurementComplete && !nextType.Contains("Chemi Tox"))
                    {
                        if (map.ContainsKey("Tox"))
                        {
                            pbmData = map["Tox"];
                            pbmDataSet.Add(pbmData);
                            map.Remove("Tox");
                            isBactMeasurementComplete = false;
                        }
                    }
                    //If the data comes back after "Chemi Tox" measurement without Bact data, it has to be persisted
                    else if (!nextType.Contains("Normal RLU") && isChemMeasurementComplete && !nextType.Contains("Bact Tox"))
                    {
                        if (map.ContainsKey("Tox"))
                        {
                            pbmData = map["Tox"];
                            pbmDataSet.Add(pbmData);
                            map.Remove("Tox");
                            isChemMeasurementComplete = false;
                        }
                    }


                    // Repeats the outer length check, so the timestamp from the record always
                    // replaces the DateTime.Now default.
                    if (resultByte.Length >= 32)
                    {
                        dateTime = Encoding.UTF8.GetString(resultByte, 19, 12);
                    }

                    String key = "";
                    value = value.TrimStart();

                    // Only the two measurement types set the pairing flags; calibration records
                    // leave them as they are.
                    if (nextType == "Normal RLU")
                    {
                        isRLUMeasurementComplete = true;
                    }
                    else if (nextType == "Bact Tox Measurement")
                    {
                        isBactMeasurementComplete = true;
                        prevType = nextType;
                    }
                    else if (nextType == "Chemi Tox Measurement")
                    {
                        isChemMeasurementComplete = true;
                        prevType = nextType;
                    }

                    // Calibration and measurement records of both Tox kinds share one key, and
                    // that is how a row holds bact and chemi values together. Other types keep the
                    // initial key.
                    if (nextType.Contains("Bact Tox") || nextType.Contains("Chemi Tox"))
                    {
                        key = "Tox";
                    }
                    else if (nextType.Contains("Normal RLU"))
                    {
                        key = "Normal_RLU";
                    }

                    string format = "yyMMddHHmmss";
                    // ParseExact throws on a malformed timestamp. populateDataList rethrows, and
                    // the catch in ShowSerialData then abandons the export.
                    DateTime dtFormatedDate = DateTime.ParseExact(dateTime, format, null);
                    logger.Debug("isBactMeasurementComplete" + isBactMeasurementComplete);
                    logger.Debug("isChemMeasurementComplete" + isChemMeasurementComplete);
                    logger.Debug("key" + key);
                    logger.Debug("map.ContainsKey(key)" + map.ContainsKey(key));
                    // An open row exists: it is taken out, updated and added again under the same
                    // key before the completion checks below.
                    if (map.ContainsKey(key))
                    {
                        pbmData = map[key];
                        map.Remove(key);



                        // Calibration records update the form fields, not the row, and the next
                        // measurement copies them in. Blank and reference therefore have to come
                        // before their measurement in record order.
                        if (nextType == "Normal RLU") { pbmData.normalRLU = value; }
                        else if (nextType == "Bact Tox Cal Blank") { bactToxBlank = value; }
                        else if (nextType == "Bact Tox Cal Ref") { bactToxRef = value; }
                        else if (nextType == "Bact Tox Measurement") { pbmData.bactToxMeasurement = value; pbmData.bactToxBlank = bactToxBlank; pbmData.bactToxRef = bactToxRef; }
                        else if (nextType == "Chemi Tox Cal Blank") { chemToxBlank = value; }
                        else if (nextType == "Chemi Tox Cal Ref") { chemToxRef = value; }
                        else if (nextType == "Chemi Tox Measurement") { pbmData.chemToxMeasurement = value; pbmData.chemToxBlank = chemToxBlank; pbmData.chemToxRef = chemToxRef; }

                        map.Add(key, pbmData);

                        // Example for a Tox series read as bact blank, ref and measurement, then
                        // chemi blank, ref and measurement. The bact measurement sets the first
                        // flag but the row stays open; the chemi measurement sets the second, both
                        // are true, and the row moves to pbmDataSet.
                        if (isRLUMeasurementComplete)
                        {

                            pbmDataSet.Add(pbmData);
                            map.Remove(key);
                            isRLUMeasurementComplete = false;
                        }
                        else if (isBactMeasurementComplete && isChemMeasurementComplete)
                        {
                            pbmDataSet.Add(pbmData);
                            map.Remove(key);
                            isBactMeasurementComplete = false;
                            isChemMeasurementComplete = false;
                        }
                        else if (isEndOfList)
                        {
                            pbmDataSet.Add(pbmData);

                            map.Remove(key);
                            isBactMeasurementComplete = false;
                            isChemMeasurementComplete = false;
                            isEndOfList = false;
                        }
                    }
                    else
                    {

                        // A new row takes this record's timestamp; records merged into it later do
                        // not change it.
                        pbmData = new PBMData();

                        pbmData.dateTime = dtFormatedDate;

                        if (nextType == "Normal RLU") { pbmData.normalRLU = value; }
                        else if (nextType == "Bact Tox Cal Blank") { bactToxBlank = value; }
                        else if (nextType == "Bact Tox Cal Ref") { bactToxRef = value; }
                        else if (nextType == "Bact Tox Measurement") { pbmData.bactToxMeasurement = value; pbmData.bactToxBlank = bactToxBlank; pbmData.bactToxRef = bactToxRef; }
                        else if (nextType == "Chemi Tox Cal Blank") { chemToxBlank = value; }
                        else if (nextType == "Chemi Tox Cal Ref") { chemToxRef = value; }
                        else if (nextType == "Chemi Tox Measurement") { pbmData.chemToxMeasurement = value; pbmData.chemToxBlank = chemToxBlank; pbmData.chemToxRef = chemToxRef; }

                        map.Add(key, pbmData);

                        if (isRLUMeasurementComplete)
                        {

                            pbmDataSet.Add(pbmData);
                            map.Remove(key);
                            isRLUMeasurementComplete = false;
                        }
                        else if (isBactMeasurementComplete && isChemMeasurementComplete)
                        {
                            pbmDataSet.Add(pbmData);
                            map.Remove(key);
                            isBactMeasurementComplete = false;
                            isChemMeasurementComplete = false;
                        }
                        else if (isEndOfList)
                        {
                            pbmDataSet.Add(pbmData);

                            map.Remove(key);
                            isBactMeasurementComplete = false;
                            isChemMeasurementComplete = false;
                            isEndOfList = false;
                        }
                    }


                }
            }
            catch (Exception excp)
            {
                // Rethrows to ShowSerialData, whose catch abandons the export.
                throw excp;
            }
        }

        /// <summary>
        /// Computes each inhibition percentage as ((Ref − Blank) − (Meas − Blank)) / (Ref − Blank)
        /// × 100, which reduces to (Ref − Meas) / (Ref − Blank) × 100. Example: Ref 1000, Blank 100
        /// and Meas 550 give 900, 450, 450 and a result of 50. A kind is skipped when any of its
        /// three values is null or when Ref equals Blank. The result is stored as text on the
        /// object passed in, which is also returned.
        /// </summary>
        private PBMData CalculateInhibPercent(PBMData pBMData)
        {
            try
            {
                // Decimal.Parse uses the current culture, so the decimal separator in the readings
                // has to match it, or a FormatException ends the export.
                if (pBMData.chemToxRef != null && pBMData.chemToxBlank != null && pBMData.chemToxMeasurement != null)
                {
                    Decimal ChemToxRefd = Decimal.Parse(pBMData.chemToxRef);
                    Decimal ChemToxBlankd = Decimal.Parse(pBMData.chemToxBlank);
                    Decimal ChemToxMeasd = Decimal.Parse(pBMData.chemToxMeasurement);

                    Decimal RefBlank = Decimal.Subtract(ChemToxRefd, ChemToxBlankd);

                    Decimal MeasBlank = Decimal.Subtract(ChemToxMeasd, ChemToxBlankd);

                    Decimal RefMeas = Decimal.Subtract(RefBlank, MeasBlank);

                    // Skipping the division when Ref equals Blank leaves the percentage empty in
                    // the CSV.
                    if (RefBlank != Decimal.Zero)
                    {
                        Decimal percentageInd = Decimal.Multiply(Decimal.Divide(RefMeas, RefBlank), 100);

                        pBMData.chemToxInhib = percentageInd.ToString();
                    }
                }

                if (pBMData.bactToxRef != null && pBMData.bactToxBlank != null && pBMData.bactToxMeasurement != null)
                {
                    Decimal bactToxRefd = Decimal.Parse(pBMData.bactToxRef);
                    Decimal bactToxBlankd = Decimal.Parse(pBMData.bactToxBlank);
                    Decimal bactToxMeasd = Decimal.Parse(pBMData.bactToxMeasurement);

                    Decimal RefBlank = Decimal.Subtract(bactToxRefd, bactToxBlankd);

                    Decimal MeasBlank = Decimal.Subtract(bactToxMeasd, bactToxBlankd);

                    Decimal RefMeas = Decimal.Subtract(RefBlank, MeasBlank);

                    if (RefBlank != Decimal.Zero)
                    {
                        Decimal percentageInd = Decimal.Multiply(Decimal.Divide(RefMeas, RefBlank), 100);

                        pBMData.bactToxInhib = percentageInd.ToString();
                    }
                }
            }
            catch (Exception excp)
            {
                // Rethrows to the CSV step in ShowSerialData, whose catch abandons the export.
                throw excp;
            }

            return pBMData;
        }
        private void lblPBMUpdateContent_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Relaunches the PBM by hand. It reopens the serial port, sends the same fixed command
        /// that actualFlashProcess sends first, waits three seconds, and runs the utility's launch
        /// command without waiting. It then restarts the command workflow and refreshes
        /// isPBMConnected. Everything runs on the UI thread, which is blocked during the pause.
        /// </summary>
        private void toolStripMenuItem3_Click(object sender, EventArgs e)
        {
            pbmController.initSerialPort();
            String command = "06MA529\r";
            pbmController.executeCommand(command);
            Thread.Sleep(3000);

            String flashTool = Directory.GetCurrentDirectory() + "\\CloudConnectorUtility.exe";
            var restartProcess = new Process
            {
                StartInfo =
                    {
                        FileName = flashTool,
                        Arguments = "atmega32u2 launch",
                        WindowStyle = ProcessWindowStyle.Hidden
                    }
            };

            restartProcess.Start();
            logger.Debug("External process finished");
            // Stop then start, so the workflow restarts whether or not it was running.
            commandController.onStop();
            commandController.OnStart();
            isPBMConnected = pbmController.isConnected();
            pgbPBMUpdate.Visible = false;
            toolStripMenuItem2.Visible = false;
            commandController.prevCommand = null;

        }

        /// <summary>
        /// Accepts the user's email address from panel7. MailAddress throws FormatException for a
        /// malformed address, which shows the invalid-address message; an empty box throws a plain
        /// Exception, which shows the required message. In both cases panel7 stays visible. On
        /// success the address goes to the command controller and the user label, and the panel
        /// closes.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            
            try
            {
                if (textBox1.Text!=null && textBox1.Text!="")
                {
                    // Built only to validate the format; the object itself is not used afterwards.
                    MailAddress m = new MailAddress(textBox1.Text);
                    emailId = textBox1.Text;
                    logger.Info("text box email"+ emailId);
                    commandController.setEmail(emailId);
                    lblUserName.Text = rm.GetString("UserStatus", ci).Replace("{0}", emailId);
                    panel7.Visible = false;
                    toolStripMenuItem2.Visible = false;
                    lblExportStatus.Visible = false;
                }
                else
                {
                    throw new Exception();
                }
            }
            catch (FormatException)
            {
                MessageBox.Show("Please Enter A Valid Email Id", "Invalid Email Id", MessageBoxButtons.OK, MessageBoxIcon.Error);
                panel7.Visible = true;
            }
            catch (Exception)
            {
                MessageBox.Show("Please Enter A Valid Email Id", "Email Id is required", MessageBoxButtons.OK, MessageBoxIcon.Error);
                panel7.Visible = true;
            }


        }

        /// <summary>
        /// Restyles pictureBox2 and label1 every time panel7 repaints.
        /// </summary>
        private void panel7_Paint(object sender, PaintEventArgs e)
        {
            this.pictureBox2.BorderStyle = BorderStyle.None;
            this.label1.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);

        }
        /// <summary>
        /// Reopens the email panel and restarts the command workflow; a new address takes effect
        /// only once button1 is clicked.
        /// </summary>
        private void updateUserToolStripMenuItem_Click(object sender, EventArgs e)
        {
            pgbPBMUpdate.Visible = false;
            panel7.Visible = true;
            commandController.onStop();
            commandController.OnStart();

        }

        private void label2_Click(object sender, EventArgs e)
        {

        }

        private void label3_Click( object sender, EventArgs e)
        {

        }

        private void label3_Click_1(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Releases the container that owns the tray icon and the context menu, then the form
        /// itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        #region Windows Form Designer generated code

        /// <summary>
        /// Builds the layout. Most sizes, texts and positions come from the form's resources
        /// through ApplyResources; event handlers are attached here. The Name values set here are
        /// the keys that getResources and changePanels look up, so they must stay in step with
        /// those strings.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.panel1 = new System.Windows.Forms.Panel();
            this.label3 = new System.Windows.Forms.Label();
            this.lblPMStatus = new System.Windows.Forms.Label();
            this.lblPBMStatus = new System.Windows.Forms.Label();
            this.lblUserName = new System.Windows.Forms.Label();
            this.lblServerUrl = new System.Windows.Forms.Label();
            this.lblConnectionStatus = new System.Windows.Forms.Label();
            this.lblExportStatus = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtUserName = new System.Windows.Forms.TextBox();
            this.labelName = new System.Windows.Forms.Label();
            this.btnDisconnect = new System.Windows.Forms.Button();
            this.panel2 = new System.Windows.Forms.Panel();
            this.btnRestart = new System.Windows.Forms.Button();
            this.lblSettings = new System.Windows.Forms.Label();
            this.btnConnect = new System.Windows.Forms.Button();
            this.chkLoggingDebug = new System.Windows.Forms.CheckBox();
            this.lblSettingStatus = new System.Windows.Forms.Label();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.txtWebServiceUrl = new System.Windows.Forms.TextBox();
            this.panel3 = new System.Windows.Forms.Panel();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.lblInputPMCommand = new System.Windows.Forms.Label();
            this.txtResult = new System.Windows.Forms.TextBox();
            this.txtPMBCommand = new System.Windows.Forms.TextBox();
            this.btnStartPBMTesting = new System.Windows.Forms.Button();
            this.lblPMOutput = new System.Windows.Forms.Label();
            this.panel4 = new System.Windows.Forms.Panel();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.btnStartPMTesting = new System.Windows.Forms.Button();
            this.txtPMResult = new System.Windows.Forms.TextBox();
            this.lblPBMOutput = new System.Windows.Forms.Label();
            this.txtPMCommand = new System.Windows.Forms.TextBox();
            this.lblInputPBMCommand = new System.Windows.Forms.Label();
            this.panel5 = new System.Windows.Forms.Panel();
            this.groupBox5 = new System.Windows.Forms.GroupBox();
            this.pgbCCUpdate = new System.Windows.Forms.ProgressBar();
            this.btnNo = new System.Windows.Forms.Button();
            this.label8 = new System.Windows.Forms.Label();
            this.btnYes = new System.Windows.Forms.Button();
            this.label9 = new System.Windows.Forms.Label();
            this.CCNotifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.ccContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.openCloudConnector = new System.Windows.Forms.ToolStripMenuItem();
            this.updateCloudConnector = new System.Windows.Forms.ToolStripMenuItem();
            this.updatePBM = new System.Windows.Forms.ToolStripMenuItem();
            this.settings = new System.Windows.Forms.ToolStripMenuItem();
            this.help = new System.Windows.Forms.ToolStripMenuItem();
            this.exit = new System.Windows.Forms.ToolStripMenuItem();
            this.viewToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.overviewToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.updateUserToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.checkUpdateForCloudConnectorToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.checkUpdateForPBMToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.settingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.testPBMCommandsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.testPMCommandsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.viewMenuStrip = new System.Windows.Forms.MenuStrip();
            this.panel6 = new System.Windows.Forms.Panel();
            this.groupBox7 = new System.Windows.Forms.GroupBox();
            this.lblPBMUpdateContent = new System.Windows.Forms.Label();
            this.pgbPBMUpdate = new System.Windows.Forms.ProgressBar();
            this.btnPBMNo = new System.Windows.Forms.Button();
            this.btnPBMYes = new System.Windows.Forms.Button();
            this.lblPBMUpdateTitle = new System.Windows.Forms.Label();
            this.lblVersion = new System.Windows.Forms.Label();
            this.panel7 = new System.Windows.Forms.Panel();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.button1 = new System.Windows.Forms.Button();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.groupBox3.SuspendLayout();
            this.panel2.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.panel3.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.panel4.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.panel5.SuspendLayout();
            this.groupBox5.SuspendLayout();
            this.ccContextMenuStrip.SuspendLayout();
            this.viewMenuStrip.SuspendLayout();
            this.panel6.SuspendLayout();
            this.groupBox7.SuspendLayout();
            this.panel7.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.label3);
            this.panel1.Controls.Add(this.lblPMStatus);
            this.panel1.Controls.Add(this.lblPBMStatus);
            this.panel1.Controls.Add(this.lblUserName);
            this.panel1.Controls.Add(this.lblServerUrl);
            this.panel1.Controls.Add(this.lblConnectionStatus);
            this.panel1.Controls.Add(this.lblExportStatus);
            this.panel1.Controls.Add(this.pictureBox1);
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.Name = "panel1";
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            this.label3.Click += new System.EventHandler(this.label3_Click_1);
            // 
            // lblPMStatus
            // 
            resources.ApplyResources(this.lblPMStatus, "lblPMStatus");
            this.lblPMStatus.Name = "lblPMStatus";
            // 
            // lblPBMStatus
            // 
            resources.ApplyResources(this.lblPBMStatus, "lblPBMStatus");
            this.lblPBMStatus.Name = "lblPBMStatus";
            // 
            // lblUserName
            // 
            resources.ApplyResources(this.lblUserName, "lblUserName");
            this.lblUserName.Name = "lblUserName";
            // 
            // lblServerUrl
            // 
            resources.ApplyResources(this.lblServerUrl, "lblServerUrl");
            this.lblServerUrl.Name = "lblServerUrl";
            // 
            // lblConnectionStatus
            // 
            resources.ApplyResources(this.lblConnectionStatus, "lblConnectionStatus");
            this.lblConnectionStatus.Name = "lblConnectionStatus";
            // 
            // lblExportStatus
            // 
            resources.ApplyResources(this.lblExportStatus, "lblExportStatus");
            this.lblExportStatus.Name = "lblExportStatus";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::CloudConnector.Properties.Resources.myTorreNia__1_;
            this.pictureBox1.InitialImage = global::CloudConnector.Properties.Resources.CloudLogo;
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.txtPassword);
            this.groupBox3.Controls.Add(this.lblPassword);
            this.groupBox3.Controls.Add(this.txtUserName);
            this.groupBox3.Controls.Add(this.labelName);
            resources.ApplyResources(this.groupBox3, "groupBox3");
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.TabStop = false;
            // 
            // txtPassword
            // 
            resources.ApplyResources(this.txtPassword, "txtPassword");
            this.txtPassword.Name = "txtPassword";
            // 
            // lblPassword
            // 
            resources.ApplyResources(this.lblPassword, "lblPassword");
            this.lblPassword.Name = "lblPassword";
            // 
            // txtUserName
            // 
            resources.ApplyResources(this.txtUserName, "txtUserName");
            this.txtUserName.Name = "txtUserName";
            // 
            // labelName
            // 
            resources.ApplyResources(this.labelName, "labelName");
            this.labelName.Name = "labelName";
            // 
            // btnDisconnect
            // 
            resources.ApplyResources(this.btnDisconnect, "btnDisconnect");
            this.btnDisconnect.Name = "btnDisconnect";
            this.btnDisconnect.UseVisualStyleBackColor = true;
            this.btnDisconnect.Click += new System.EventHandler(this.btnDisconnect_Click);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.btnRestart);
            this.panel2.Controls.Add(this.lblSettings);
            this.panel2.Controls.Add(this.btnConnect);
            this.panel2.Controls.Add(this.chkLoggingDebug);
            this.panel2.Controls.Add(this.lblSettingStatus);
            this.panel2.Controls.Add(this.groupBox3);
            this.panel2.Controls.Add(this.btnDisconnect);
            this.panel2.Controls.Add(this.groupBox4);
            resources.ApplyResources(this.panel2, "panel2");
            this.panel2.Name = "panel2";
            // 
            // btnRestart
            // 
            resources.ApplyResources(this.btnRestart, "btnRestart");
            this.btnRestart.Name = "btnRestart";
            this.btnRestart.UseVisualStyleBackColor = true;
            this.btnRestart.Click += new System.EventHandler(this.btnRestart_Click);
            // 
            // lblSettings
            // 
            this.lblSettings.BackColor = System.Drawing.SystemColors.ControlLight;
            resources.ApplyResources(this.lblSettings, "lblSettings");
            this.lblSettings.Name = "lblSettings";
            // 
            // btnConnect
            // 
            resources.ApplyResources(this.btnConnect, "btnConnect");
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.UseVisualStyleBackColor = true;
            this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);
            // 
            // chkLoggingDebug
            // 
            resources.ApplyResources(this.chkLoggingDebug, "chkLoggingDebug");
            this.chkLoggingDebug.Checked = true;
            this.chkLoggingDebug.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkLoggingDebug.Name = "chkLoggingDebug";
            this.chkLoggingDebug.UseVisualStyleBackColor = true;
            this.chkLoggingDebug.CheckedChanged += new System.EventHandler(this.chkLoggingDebug_CheckedChanged);
            // 
            // lblSettingStatus
            // 
            resources.ApplyResources(this.lblSettingStatus, "lblSettingStatus");
            this.lblSettingStatus.Name = "lblSettingStatus";
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.txtWebServiceUrl);
            resources.ApplyResources(this.groupBox4, "groupBox4");
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.TabStop = false;
            // 
            // txtWebServiceUrl
            // 
            resources.ApplyResources(this.txtWebServiceUrl, "txtWebServiceUrl");
            this.txtWebServiceUrl.Name = "txtWebServiceUrl";
            // 
            // panel3
            // 
            this.panel3.Controls.Add(this.groupBox1);
            resources.ApplyResources(this.panel3, "panel3");
            this.panel3.Name = "panel3";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.lblInputPMCommand);
            this.groupBox1.Controls.Add(this.txtResult);
            this.groupBox1.Controls.Add(this.txtPMBCommand);
            this.groupBox1.Controls.Add(this.btnStartPBMTesting);
            this.groupBox1.Controls.Add(this.lblPMOutput);
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // lblInputPMCommand
            // 
            resources.ApplyResources(this.lblInputPMCommand, "lblInputPMCommand");
            this.lblInputPMCommand.Name = "lblInputPMCommand";
            // 
            // txtResult
            // 
            resources.ApplyResources(this.txtResult, "txtResult");
            this.txtResult.Name = "txtResult";
            // 
            // txtPMBCommand
            // 
            resources.ApplyResources(this.txtPMBCommand, "txtPMBCommand");
            this.txtPMBCommand.Name = "txtPMBCommand";
            // 
            // btnStartPBMTesting
            // 
            resources.ApplyResources(this.btnStartPBMTesting, "btnStartPBMTesting");
            this.btnStartPBMTesting.Name = "btnStartPBMTesting";
            this.btnStartPBMTesting.UseVisualStyleBackColor = true;
            this.btnStartPBMTesting.Click += new System.EventHandler(this.btnStartPBMTesting_Click);
            // 
            // lblPMOutput
            // 
            resources.ApplyResources(this.lblPMOutput, "lblPMOutput");
            this.lblPMOutput.Name = "lblPMOutput";
            // 
            // panel4
            // 
            this.panel4.Controls.Add(this.groupBox2);
            resources.ApplyResources(this.panel4, "panel4");
            this.panel4.Name = "panel4";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.btnStartPMTesting);
            this.groupBox2.Controls.Add(this.txtPMResult);
            this.groupBox2.Controls.Add(this.lblPBMOutput);
            this.groupBox2.Controls.Add(this.txtPMCommand);
            this.groupBox2.Controls.Add(this.lblInputPBMCommand);
            resources.ApplyResources(this.groupBox2, "groupBox2");
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.TabStop = false;
            // 
            // btnStartPMTesting
            // 
            resources.ApplyResources(this.btnStartPMTesting, "btnStartPMTesting");
            this.btnStartPMTesting.Name = "btnStartPMTesting";
            this.btnStartPMTesting.UseVisualStyleBackColor = true;
            this.btnStartPMTesting.Click += new System.EventHandler(this.btnStartPMTesting_Click);
            // 
            // txtPMResult
            // 
            resources.ApplyResources(this.txtPMResult, "txtPMResult");
            this.txtPMResult.Name = "txtPMResult";
            // 
            // lblPBMOutput
            // 
            resources.ApplyResources(this.lblPBMOutput, "lblPBMOutput");
            this.lblPBMOutput.Name = "lblPBMOutput";
            // 
            // txtPMCommand
            // 
            resources.ApplyResources(this.txtPMCommand, "txtPMCommand");
            this.txtPMCommand.Name = "txtPMCommand";
            // 
            // lblInputPBMCommand
            // 
            resources.ApplyResources(this.lblInputPBMCommand, "lblInputPBMCommand");
            this.lblInputPBMCommand.Name = "lblInputPBMCommand";
            // 
            // panel5
            // 
            this.panel5.Controls.Add(this.groupBox5);
            resources.ApplyResources(this.panel5, "panel5");
            this.panel5.Name = "panel5";
            // 
            // groupBox5
            // 
            this.groupBox5.Controls.Add(this.pgbCCUpdate);
            this.groupBox5.Controls.Add(this.btnNo);
            this.groupBox5.Controls.Add(this.label8);
            this.groupBox5.Controls.Add(this.btnYes);
            this.groupBox5.Controls.Add(this.label9);
            resources.ApplyResources(this.groupBox5, "groupBox5");
            this.groupBox5.Name = "groupBox5";
            this.groupBox5.TabStop = false;
            // 
            // pgbCCUpdate
            // 
            resources.ApplyResources(this.pgbCCUpdate, "pgbCCUpdate");
            this.pgbCCUpdate.Name = "pgbCCUpdate";
            // 
            // btnNo
            // 
            resources.ApplyResources(this.btnNo, "btnNo");
            this.btnNo.Name = "btnNo";
            this.btnNo.UseVisualStyleBackColor = true;
            this.btnNo.Click += new System.EventHandler(this.btnNo_Click);
            // 
            // label8
            // 
            this.label8.BackColor = System.Drawing.SystemColors.ControlLight;
            resources.ApplyResources(this.label8, "label8");
            this.label8.Name = "label8";
            // 
            // btnYes
            // 
            resources.ApplyResources(this.btnYes, "btnYes");
            this.btnYes.Name = "btnYes";
            this.btnYes.UseVisualStyleBackColor = true;
            this.btnYes.Click += new System.EventHandler(this.btnYes_Click);
            // 
            // label9
            // 
            resources.ApplyResources(this.label9, "label9");
            this.label9.Name = "label9";
            // 
            // CCNotifyIcon
            // 
            this.CCNotifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            resources.ApplyResources(this.CCNotifyIcon, "CCNotifyIcon");
            this.CCNotifyIcon.ContextMenuStrip = this.ccContextMenuStrip;
            this.CCNotifyIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(this.CCNotifyIcon_MouseClick);
            // 
            // ccContextMenuStrip
            // 
            this.ccContextMenuStrip.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.ccContextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openCloudConnector,
            this.updateCloudConnector,
            this.updatePBM,
            this.settings,
            this.help,
            this.exit});
            this.ccContextMenuStrip.Name = "ccContextMenuStrip";
            resources.ApplyResources(this.ccContextMenuStrip, "ccContextMenuStrip");
            this.ccContextMenuStrip.ItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.ccContextMenuStrip_ItemClicked);
            // 
            // openCloudConnector
            // 
            resources.ApplyResources(this.openCloudConnector, "openCloudConnector");
            this.openCloudConnector.Name = "openCloudConnector";
            // 
            // updateCloudConnector
            // 
            this.updateCloudConnector.Name = "updateCloudConnector";
            resources.ApplyResources(this.updateCloudConnector, "updateCloudConnector");
            // 
            // updatePBM
            // 
            this.updatePBM.Name = "updatePBM";
            resources.ApplyResources(this.updatePBM, "updatePBM");
            // 
            // settings
            // 
            this.settings.Name = "settings";
            resources.ApplyResources(this.settings, "settings");
            // 
            // help
            // 
            resources.ApplyResources(this.help, "help");
            this.help.Name = "help";
            // 
            // exit
            // 
            this.exit.Name = "exit";
            resources.ApplyResources(this.exit, "exit");
            // 
            // viewToolStripMenuItem
            // 
            this.viewToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.overviewToolStripMenuItem,
            this.updateUserToolStripMenuItem,
            this.checkUpdateForCloudConnectorToolStripMenuItem,
            this.checkUpdateForPBMToolStripMenuItem,
            this.settingsToolStripMenuItem,
            this.helpToolStripMenuItem,
            this.toolStripMenuItem2,
            this.toolStripMenuItem3,
            this.exitToolStripMenuItem,
            this.toolStripMenuItem1,
            this.testPBMCommandsToolStripMenuItem,
            this.testPMCommandsToolStripMenuItem});
            this.viewToolStripMenuItem.Name = "viewToolStripMenuItem";
            resources.ApplyResources(this.viewToolStripMenuItem, "viewToolStripMenuItem");
            // 
            // overviewToolStripMenuItem
            // 
            this.overviewToolStripMenuItem.Name = "overviewToolStripMenuItem";
            resources.ApplyResources(this.overviewToolStripMenuItem, "overviewToolStripMenuItem");
            this.overviewToolStripMenuItem.Click += new System.EventHandler(this.overviewToolStripMenuItem_Click);
            // 
            // updateUserToolStripMenuItem
            // 
            this.updateUserToolStripMenuItem.Name = "updateUserToolStripMenuItem";
            resources.ApplyResources(this.updateUserToolStripMenuItem, "updateUserToolStripMenuItem");
            this.updateUserToolStripMenuItem.Click += new System.EventHandler(this.updateUserToolStripMenuItem_Click);
            // 
            // checkUpdateForCloudConnectorToolStripMenuItem
            // 
            this.checkUpdateForCloudConnectorToolStripMenuItem.Name = "checkUpdateForCloudConnectorToolStripMenuItem";
            resources.ApplyResources(this.checkUpdateForCloudConnectorToolStripMenuItem, "checkUpdateForCloudConnectorToolStripMenuItem");
            this.checkUpdateForCloudConnectorToolStripMenuItem.Click += new System.EventHandler(this.checkUpdateForCloudConnectorToolStripMenuItem_Click);
            // 
            // checkUpdateForPBMToolStripMenuItem
            // 
            this.checkUpdateForPBMToolStripMenuItem.Name = "checkUpdateForPBMToolStripMenuItem";
            resources.ApplyResources(this.checkUpdateForPBMToolStripMenuItem, "checkUpdateForPBMToolStripMenuItem");
            this.checkUpdateForPBMToolStripMenuItem.Click += new System.EventHandler(this.checkUpdateForPBMToolStripMenuItem_Click);
            // 
            // settingsToolStripMenuItem
            // 
            this.settingsToolStripMenuItem.Name = "settingsToolStripMenuItem";
            resources.ApplyResources(this.settingsToolStripMenuItem, "settingsToolStripMenuItem");
            this.settingsToolStripMenuItem.Click += new System.EventHandler(this.settingsToolStripMenuItem_Click);
            // 
            // helpToolStripMenuItem
            // 
            resources.ApplyResources(this.helpToolStripMenuItem, "helpToolStripMenuItem");
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            resources.ApplyResources(this.toolStripMenuItem2, "toolStripMenuItem2");
            this.toolStripMenuItem2.Click += new System.EventHandler(this.toolStripMenuItem2_Click);
            // 
            // toolStripMenuItem3
            // 
            this.toolStripMenuItem3.Name = "toolStripMenuItem3";
            resources.ApplyResources(this.toolStripMenuItem3, "toolStripMenuItem3");
            this.toolStripMenuItem3.Click += new System.EventHandler(this.toolStripMenuItem3_Click);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            resources.ApplyResources(this.exitToolStripMenuItem, "exitToolStripMenuItem");
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            resources.ApplyResources(this.toolStripMenuItem1, "toolStripMenuItem1");
            // 
            // testPBMCommandsToolStripMenuItem
            // 
            this.testPBMCommandsToolStripMenuItem.Name = "testPBMCommandsToolStripMenuItem";
            resources.ApplyResources(this.testPBMCommandsToolStripMenuItem, "testPBMCommandsToolStripMenuItem");
            this.testPBMCommandsToolStripMenuItem.Click += new System.EventHandler(this.testPBMCommandsToolStripMenuItem_Click);
            // 
            // testPMCommandsToolStripMenuItem
            // 
            this.testPMCommandsToolStripMenuItem.Name = "testPMCommandsToolStripMenuItem";
            resources.ApplyResources(this.testPMCommandsToolStripMenuItem, "testPMCommandsToolStripMenuItem");
            this.testPMCommandsToolStripMenuItem.Click += new System.EventHandler(this.testPMCommandsToolStripMenuItem_Click);
            // 
            // viewMenuStrip
            // 
            this.viewMenuStrip.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.viewMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.viewToolStripMenuItem});
            resources.ApplyResources(this.viewMenuStrip, "viewMenuStrip");
            this.viewMenuStrip.Name = "viewMenuStrip";
            // 
            // panel6
            // 
            this.panel6.Controls.Add(this.groupBox7);
            resources.ApplyResources(this.panel6, "panel6");
            this.panel6.Name = "panel6";
            // 
            // groupBox7
            // 
            this.groupBox7.Controls.Add(this.lblPBMUpdateContent);
            this.groupBox7.Controls.Add(this.pgbPBMUpdate);
            this.groupBox7.Controls.Add(this.btnPBMNo);
            this.groupBox7.Controls.Add(this.btnPBMYes);
            this.groupBox7.Controls.Add(this.lblPBMUpdateTitle);
            resources.ApplyResources(this.groupBox7, "groupBox7");
            this.groupBox7.Name = "groupBox7";
            this.groupBox7.TabStop = false;
            // 
            // lblPBMUpdateContent
            // 
            resources.ApplyResources(this.lblPBMUpdateContent, "lblPBMUpdateContent");
            this.lblPBMUpdateContent.Name = "lblPBMUpdateContent";
            this.lblPBMUpdateContent.Click += new System.EventHandler(this.lblPBMUpdateContent_Click);
            // 
            // pgbPBMUpdate
            // 
            resources.ApplyResources(this.pgbPBMUpdate, "pgbPBMUpdate");
            this.pgbPBMUpdate.Name = "pgbPBMUpdate";
            // 
            // btnPBMNo
            // 
            resources.ApplyResources(this.btnPBMNo, "btnPBMNo");
            this.btnPBMNo.Name = "btnPBMNo";
            this.btnPBMNo.UseVisualStyleBackColor = true;
            this.btnPBMNo.Click += new System.EventHandler(this.btnPBMNo_Click);
            // 
            // btnPBMYes
            // 
            resources.ApplyResources(this.btnPBMYes, "btnPBMYes");
            this.btnPBMYes.Name = "btnPBMYes";
            this.btnPBMYes.UseVisualStyleBackColor = true;
            this.btnPBMYes.Click += new System.EventHandler(this.btnPBMYes_Click);
            // 
            // lblPBMUpdateTitle
            // 
            this.lblPBMUpdateTitle.BackColor = System.Drawing.SystemColors.ControlLight;
            resources.ApplyResources(this.lblPBMUpdateTitle, "lblPBMUpdateTitle");
            this.lblPBMUpdateTitle.Name = "lblPBMUpdateTitle";
            // 
            // lblVersion
            // 
            resources.ApplyResources(this.lblVersion, "lblVersion");
            this.lblVersion.Name = "lblVersion";
            // 
            // panel7
            // 
            this.panel7.Controls.Add(this.pictureBox2);
            this.panel7.Controls.Add(this.button1);
            this.panel7.Controls.Add(this.textBox1);
            this.panel7.Controls.Add(this.label1);
            this.panel7.Controls.Add(this.label2);
            resources.ApplyResources(this.panel7, "panel7");
            this.panel7.Name = "panel7";
            this.panel7.Paint += new System.Windows.Forms.PaintEventHandler(this.panel7_Paint);
            // 
            // pictureBox2
            // 
            this.pictureBox2.Image = global::CloudConnector.Properties.Resources.myTorreNia__1_;
            resources.ApplyResources(this.pictureBox2, "pictureBox2");
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.TabStop = false;
            // 
            // button1
            // 
            resources.ApplyResources(this.button1, "button1");
            this.button1.Name = "button1";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // textBox1
            // 
            resources.ApplyResources(this.textBox1, "textBox1");
            this.textBox1.Name = "textBox1";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            this.label2.Click += new System.EventHandler(this.label2_Click);
            // 
            // MainForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panel7);
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.panel6);
            this.Controls.Add(this.viewMenuStrip);
            this.Controls.Add(this.panel4);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel5);
            this.Controls.Add(this.panel3);
            this.Controls.Add(this.panel1);
            this.MainMenuStrip = this.viewMenuStrip;
            this.Name = _CLASS_NAME;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.Resize += new System.EventHandler(this.MainForm_Resize);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            this.panel3.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.panel4.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.panel5.ResumeLayout(false);
            this.groupBox5.ResumeLayout(false);
            this.ccContextMenuStrip.ResumeLayout(false);
            this.viewMenuStrip.ResumeLayout(false);
            this.viewMenuStrip.PerformLayout();
            this.panel6.ResumeLayout(false);
            this.groupBox7.ResumeLayout(false);
            this.panel7.ResumeLayout(false);
            this.panel7.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

		}
        #endregion
        /// <summary>
        /// panel1 is the overview, panel2 the settings, panel3 the PBM test box and panel4 the
        /// PhotonMaster test box; changePanels keeps one of them visible at a time.
        /// </summary>
        private Panel panel1;
        private Panel panel2;
        private Panel panel3;
        private GroupBox groupBox1;
        private Label lblInputPMCommand;
        /// <summary>
        /// PBM reply log, appended by ShowSerialData and populateDataList and cleared by
        /// commandExecutor before each request.
        /// </summary>
        private TextBox txtResult;
        /// <summary>
        /// ShowSerialData also reads this box: its third character chooses how a reply is shown,
        /// and an empty box sends replies to the command workflow.
        /// </summary>
        private TextBox txtPMBCommand;
        private Button btnStartPBMTesting;
        private Label lblPMOutput;
        private Panel panel4;
        private GroupBox groupBox2;
        private Button btnStartPMTesting;
        private TextBox txtPMResult;
        private Label lblPBMOutput;
        private TextBox txtPMCommand;
        private Label lblInputPBMCommand;
        /// <summary>
        /// Application update panel with label8, label9, Yes, No and the download progress bar.
        /// </summary>
        private Panel panel5;
        /// <summary>
        /// Public; OnStop hides and disposes it.
        /// </summary>
        public NotifyIcon CCNotifyIcon;
        public ContextMenuStrip ccContextMenuStrip;
        private ToolStripMenuItem openCloudConnector;
        private ToolStripMenuItem settings;
        private ToolStripMenuItem updateCloudConnector;
        private ToolStripMenuItem exit;
        private Button btnNo;
        private Button btnYes;
        private Label label9;
        private Label label8;
        private ToolStripMenuItem updatePBM;
        private GroupBox groupBox3;
        private Button btnDisconnect;
        private TextBox txtPassword;
        private Label lblPassword;
        private TextBox txtUserName;
        private Label labelName;
        private GroupBox groupBox4;
        private TextBox txtWebServiceUrl;
        private GroupBox groupBox5;
        private ToolStripMenuItem viewToolStripMenuItem;
        private ToolStripMenuItem overviewToolStripMenuItem;
        private ToolStripMenuItem testPBMCommandsToolStripMenuItem;
        private ToolStripMenuItem testPMCommandsToolStripMenuItem;
        private ToolStripMenuItem checkUpdateForCloudConnectorToolStripMenuItem;
        private ToolStripMenuItem checkUpdateForPBMToolStripMenuItem;
        private ToolStripMenuItem settingsToolStripMenuItem;
        private ToolStripMenuItem exitToolStripMenuItem;
        private MenuStrip viewMenuStrip;
        private Label lblPMStatus;
        private Label lblPBMStatus;
        private Label lblUserName;
        private Label lblServerUrl;
        private Label lblConnectionStatus;
        private Label lblExportStatus;
        private PictureBox pictureBox1;
        /// <summary>
        /// Firmware update panel, with the title, content, Yes, No and flash progress controls
        /// below.
        /// </summary>
        private Panel panel6;
        private GroupBox groupBox7;
        private Label lblPBMUpdateTitle;
        private Button btnPBMNo;
        private Button btnPBMYes;
        private Label lblSettingStatus;
        private CheckBox chkLoggingDebug;
        private Button btnConnect;
        private ToolStripMenuItem helpToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem1;
        private ToolStripMenuItem help;
        /// <summary>
        /// Shows the flash steps in actualFlashProcess; other actions hide it.
        /// </summary>
        private ProgressBar pgbPBMUpdate;
        private Label lblPBMUpdateContent;
        private Label lblSettings;
        private Button btnRestart;
        private Label lblVersion;
        /// <summary>
        /// Shows download progress for both installer and firmware files.
        /// </summary>
        private ProgressBar pgbCCUpdate;
        /// <summary>
        /// Starts a CSV export; several PBM statuses hide it.
        /// </summary>
        private ToolStripMenuItem toolStripMenuItem2;
        /// <summary>
        /// Runs the manual relaunch in toolStripMenuItem3_Click.
        /// </summary>
        private ToolStripMenuItem toolStripMenuItem3;
        /// <summary>
        /// Email entry panel, closed by a valid address in button1_Click and reopened by
        /// updateUserToolStripMenuItem.
        /// </summary>
        private Panel panel7;
        private Button button1;
        /// <summary>
        /// Email address input read by button1_Click.
        /// </summary>
        private TextBox textBox1;
        private Label label1;
        private PictureBox pictureBox2;
        private ToolStripMenuItem updateUserToolStripMenuItem;
        private Label label2;
        private Label label3;
    }
}
