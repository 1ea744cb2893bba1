// Stand-in for WMI (System.Management), which is part of Windows; Mono's own copy throws
// NotImplementedException. It has only the types and members that MainForm and COMPortInfo use,
// and reads the device list (STANDIN_DEVICES): a search gives one object a line, with the line as
// its Caption, and a watcher polls the list (every WITHIN seconds where the query says so, as WMI
// does) and raises EventArrived when a line appears (creation and arrival queries:
// __InstanceCreationEvent, EventType = 2) or goes (the others).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using StandIn;

namespace System.Management
{
    public class WqlEventQuery
    {
        public WqlEventQuery(string queryOrEventClassName)
        {
            QueryString = queryOrEventClassName;
        }

        public string QueryString { get; private set; }
    }

    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        private readonly int pollInterval = 500; // ms
        private readonly bool arrivals;
        private Thread poller;
        private volatile bool running;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            arrivals = query.QueryString.Contains("__InstanceCreationEvent") || query.QueryString.Contains("EventType = 2");
            Match within = Regex.Match(query.QueryString, @"WITHIN (\d+)");
            if (within.Success)
            {
                pollInterval = int.Parse(within.Groups[1].Value) * 1000;
            }
        }

        public void Start()
        {
            if (running)
            {
                return;
            }
            running = true;
            List<string> seen = DeviceList.Read();
            poller = new Thread(() =>
            {
                while (running)
                {
                    Thread.Sleep(pollInterval);
                    List<string> now = DeviceList.Read();
                    List<string> changed = arrivals ? Without(now, seen) : Without(seen, now);
                    seen = now;
                    for (int i = 0; i < changed.Count; i++)
                    {
                        Raise();
                    }
                }
            });
            poller.IsBackground = true;
            poller.Start();
        }

        public void Stop()
        {
            running = false;
        }

        private void Raise()
        {
            EventArrivedEventHandler handler = EventArrived;
            if (running && handler != null)
            {
                try
                {
                    handler(this, new EventArrivedEventArgs());
                }
                catch (Exception)
                {
                    // A handler's fault does not stop the watcher.
                }
            }
        }

        /// <summary>
        /// The lines of one list that the other lacks, counting repeated lines.
        /// </summary>
        private static List<string> Without(List<string> lines, List<string> others)
        {
            List<string> rest = new List<string>(others);
            return lines.Where(line => !rest.Remove(line)).ToList();
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        internal ManagementObject(string caption)
        {
            properties["Caption"] = caption;
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(DeviceList.Read().Select(line => new ManagementObject(line)).ToList());
        }

        public void Dispose()
        {
        }
    }
}
