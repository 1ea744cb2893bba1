/*
 * Drives the program's main window from tests on the test's own thread. The static constructor
 * prepares a fresh folder that holds the user data and device list, and copies the icons; each App
 * then writes the plugged-in devices, installs a Windows Forms synchronization context, shows
 * MainForm and pumps its messages. Helpers click menus and buttons, read private fields and wait
 * by pumping messages rather than blocking. Cloud starts CloudServiceStandIn on a free loopback
 * port. Tests run one at a time, since they share the folder, the environment variables and the
 * current synchronization context.
 */
using CloudService;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CloudConnector.Tests
{
    /// <summary>
    /// The program as a user starts it, with the given devices plugged in, driven on the test's
    /// thread; its user data and the device list live in a folder of the tests' own.
    /// </summary>
    public sealed class App : IDisposable
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "cloudconnector-tests");
        public static readonly string Devices = Path.Combine(Folder, "devices.txt");
        public readonly MainForm Form;
        private readonly SynchronizationContext previousContext = SynchronizationContext.Current;

        /// <summary>
        /// Runs once, before App or Cloud first touches Folder, so each test run starts without
        /// cached data left by an earlier one.
        /// </summary>
        static App()
        {
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
            Directory.CreateDirectory(Folder);
            // The device list is read again on every query, so setting the variable here, before
            // any form exists, covers every device check the program makes.
            Environment.SetEnvironmentVariable("STANDIN_DEVICES", Devices);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
            // The program loads its icons from beside the executable, here the test host.
            string icons = Path.Combine(Application.StartupPath, "resources");
            Directory.CreateDirectory(icons);
            foreach (string icon in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources")))
            {
                File.Copy(icon, Path.Combine(icons, Path.GetFileName(icon)), true);
            }
        }

        public App(params string[] devices)
        {
            Plug(devices);
            // Awaits in the form's handlers resume through this context, which means they only run
            // while Pump or WaitFor processes messages. Dispose restores the previous context.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Form = new MainForm();
            Form.Show();
            // Gives the form's startup work, such as its first device checks, time to finish
            // before the test acts.
            Pump(300);
        }

        /// <summary>
        /// The program's cache folder, under the tests' own user data.
        /// </summary>
        public static string CachedData
        {
            get { return BusinessClasses.Config.DataFolder + BusinessClasses.Config.CachedDataFolder; }
        }

        public static void Plug(params string[] devices)
        {
            // Replaces the whole list, so Plug() with no arguments leaves an empty file, meaning
            // nothing is plugged in. Watchers only notice the change at their next poll.
            File.WriteAllLines(Devices, devices);
        }

        public T Find<T>(string name) where T : Control
        {
            // Single throws when the name matches no control or several, so a renamed or
            // duplicated control fails the test at once.
            return (T)Form.Controls.Find(name, true).Single();
        }

        public string Text(string name)
        {
            return Form.Controls.Find(name, true).Single().Text;
        }

        public ToolStripItem MenuItem(string name)
        {
            return ((ToolStripMenuItem)Form.MainMenuStrip.Items[0]).DropDownItems[name];
        }

        /// <summary>
        /// A click on an item of the tray icon's menu.
        /// </summary>
        public void TrayMenu(string name)
        {
            // OnItemClicked is protected on ToolStrip and is called through reflection; it raises
            // ItemClicked for the named item, as a real click would.
            typeof(ToolStrip).GetMethod("OnItemClicked", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(Form.ccContextMenuStrip, new object[] { new ToolStripItemClickedEventArgs(Form.ccContextMenuStrip.Items[name]) });
        }

        public object Field(string name)
        {
            // Finds public and private instance fields; an unknown name makes GetField return null
            // and the call throw.
            return typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(Form);
        }

        public WebServiceController.CommandController Controller
        {
            get { return (WebServiceController.CommandController)Field("commandController"); }
        }

        public void EnterEmail(string email)
        {
            Find<TextBox>("textBox1").Text = email;
            Find<Button>("button1").PerformClick();
        }

        /// <summary>
        /// Settings, the given URL with a user and password, Connect.
        /// </summary>
        public void Connect(string url)
        {
            MenuItem("settingsToolStripMenuItem").PerformClick();
            Find<TextBox>("txtWebServiceUrl").Text = url;
            Find<TextBox>("txtUserName").Text = "lab";
            Find<TextBox>("txtPassword").Text = "secret";
            Find<Button>("btnConnect").PerformClick();
        }

        /// <summary>
        /// Runs the action, closes the message box it shows and gives the box's title.
        /// </summary>
        public string MessageBoxTitle(Action action)
        {
            string title = null;
            // A Windows Forms timer ticks on this thread, and a message box runs its own modal
            // loop, so the tick still fires while action is blocked inside MessageBox.Show. If no
            // box appears, the title stays null.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name.Contains("MessageBox"));
                if (box != null)
                {
                    title = box.Text;
                    box.Close();
                }
            };
            timer.Start();
            action();
            // Lets the work that follows the closed box run before the timer is disposed.
            Pump(300);
            timer.Dispose();
            return title;
        }

        public static void Pump(int milliseconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static void WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition())
            {
                // The condition is checked before each pump, so one that is already true returns
                // at once; otherwise the assertion fails after the limit, 10000 ms by default.
                Assert.True(clock.ElapsedMilliseconds < milliseconds, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// The task's result, pumping the window's messages meanwhile.
        /// </summary>
        public static T Await<T>(System.Threading.Tasks.Task<T> task)
        {
            WaitFor(() => task.IsCompleted);
            // The task has completed, so Result does not block; a faulted task throws its
            // exception wrapped in an AggregateException.
            return task.Result;
        }

        public void Dispose()
        {
            if (!Form.IsDisposed)
            {
                // Exiting through the menu runs the program's own shutdown; this is skipped when
                // the test has already closed the form.
                MenuItem("exitToolStripMenuItem").PerformClick();
            }
            Pump(100);
            SynchronizationContext.SetSynchronizationContext(previousContext);
        }
    }

    /// <summary>
    /// The cloud service stand-in on a free port of this machine, serving files from a folder.
    /// </summary>
    public sealed class Cloud : IDisposable
    {
        public readonly CloudServiceStandIn Service;
        public readonly string Url;
        public readonly string Files = Path.Combine(App.Folder, "served");

        public Cloud(params string[] users)
        {
            // Port 0 lets the system choose an unused port, which is read back and released for
            // the service to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Directory.CreateDirectory(Files);
            Url = "http://127.0.0.1:" + port;
            // The served folder lies under App.Folder, so it is emptied along with the rest at the
            // start of each run.
            Service = new CloudServiceStandIn(port, Files, users);
        }

        public void Dispose()
        {
            Service.Dispose();
        }
    }
}
