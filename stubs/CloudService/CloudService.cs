// Stand-in for the cloud web service that sends the instruments their commands. It listens on
// 127.0.0.1 and answers the paths CloudConnector calls with the service's envelope (statusCode,
// message, and result: the JSON text of the answer). It keeps what it is sent, in memory, and
// answers from that; files under /cwds/ are served from a folder.
//   CloudService <port> <folder of files> [user name:password ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CloudService
{
    public class CloudServiceStandIn : IDisposable
    {
        private const string ServicePath = "/cwds/services/userservice/";
        private readonly HttpListener listener = new HttpListener();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly string folder;
        private readonly Dictionary<string, string> users;
        private readonly Dictionary<string, bool> statuses = new Dictionary<string, bool>();
        private readonly List<Dictionary<string, object>> commands = new List<Dictionary<string, object>>();
        private readonly List<Dictionary<string, object>> versions = new List<Dictionary<string, object>>();
        private readonly List<Dictionary<string, object>> events = new List<Dictionary<string, object>>();

        public CloudServiceStandIn(int port, string folder, IEnumerable<string> users)
        {
            this.folder = folder;
            this.users = users.Select(u => u.Split(new[] { ':' }, 2)).ToDictionary(u => u[0], u => u.Length > 1 ? u[1] : "");
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            new CloudServiceStandIn(int.Parse(args[0]), args[1], args.Skip(2));
            Console.WriteLine("Cloud service stand-in on http://127.0.0.1:" + args[0] + "/ (Ctrl+C stops it)");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// The status each email last reported: true while an instrument is connected.
        /// </summary>
        public Dictionary<string, bool> Statuses
        {
            get { lock (this) return new Dictionary<string, bool>(statuses); }
        }

        public List<Dictionary<string, object>> Commands
        {
            get { lock (this) return commands.ToList(); }
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            Console.WriteLine(context.Request.HttpMethod + " " + path + (body == "" ? "" : " " + body));
            if (!path.StartsWith(ServicePath))
            {
                string file = Path.Combine(folder, Path.GetFileName(path));
                if (path.StartsWith("/cwds/") && File.Exists(file))
                {
                    Send(context, 200, File.ReadAllBytes(file));
                }
                else
                {
                    Send(context, 404, new byte[0]);
                }
                return;
            }
            string[] call = path.Substring(ServicePath.Length).Split('/');
            object result;
            lock (this)
            {
                result = Call(call, body);
            }
            if (result == null)
            {
                Send(context, 404, new byte[0]);
                return;
            }
            string envelope = json.Serialize(new Dictionary<string, object>
            {
                { "statusCode", 1 },
                { "message", "OK" },
                { "result", result as string ?? json.Serialize(result) }
            });
            Send(context, 200, Encoding.UTF8.GetBytes(envelope));
        }

        /// <summary>
        /// The answer to one call of the service, or null for a call it does not know.
        /// </summary>
        private object Call(string[] call, string body)
        {
            switch (call[0])
            {
                case "status":
                    Dictionary<string, object> status = json.Deserialize<Dictionary<string, object>>(body);
                    statuses[(string)status["emailId"]] = (bool)status["status"];
                    return "";
                case "getcommand":
                    return commands.Where(c => call.Length > 1 && Equals(c["ownerId"], call[1]))
                        .OrderBy(c => c.ContainsKey("date") ? Convert.ToInt64(c["date"]) : 0).ToList();
                case "storecommand":
                    Dictionary<string, object> command = json.Deserialize<Dictionary<string, object>>(body);
                    commands.RemoveAll(c => Equals(c["id"], command["id"]));
                    commands.Add(command);
                    return "";
                case "getauthenticateduser":
                    Dictionary<string, object> user = json.Deserialize<Dictionary<string, object>>(body);
                    return call.Length > 1 && users.ContainsKey(call[1]) && Equals(users[call[1]], user["Password"]) ? (object)new Dictionary<string, object> { { "userName", call[1] } } : "";
                case "addnewappversion":
                    versions.Add(json.Deserialize<Dictionary<string, object>>(body));
                    return "";
                case "getlatestappversion":
                    return versions.Where(v => call.Length > 1 && Equals(v["appName"], call[1])).ToList();
                case "addeventlogentry":
                    events.Add(json.Deserialize<Dictionary<string, object>>(body));
                    return "";
                default:
                    return null;
            }
        }

        private static void Send(HttpListenerContext context, int statusCode, byte[] content)
        {
            context.Response.StatusCode = statusCode;
            context.Response.ContentLength64 = content.Length;
            context.Response.OutputStream.Write(content, 0, content.Length);
            context.Response.Close();
        }
    }
}
