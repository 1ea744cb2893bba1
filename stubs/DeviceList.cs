// Stand-in helper, shared by the stand-ins in stubs/: the device list that stands for what is
// plugged into this machine. It is one text file, named by the environment variable
// STANDIN_DEVICES, one plugged-in device per line; no file means nothing is plugged in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace StandIn
{
    public static class DeviceList
    {
        public static string FileName
        {
            get { return Environment.GetEnvironmentVariable("STANDIN_DEVICES"); }
        }

        public static List<string> Read()
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    if (string.IsNullOrEmpty(FileName) || !File.Exists(FileName))
                    {
                        return new List<string>();
                    }
                    return File.ReadAllLines(FileName).Select(l => l.Trim()).Where(l => l != "").ToList();
                }
                catch (IOException) when (attempt < 5)
                {
                    // The file is being written by whoever plugs or unplugs a device.
                    System.Threading.Thread.Sleep(50);
                }
            }
        }

        public static void Write(IEnumerable<string> lines)
        {
            File.WriteAllLines(FileName, lines);
        }
    }
}
