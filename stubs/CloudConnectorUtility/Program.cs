// Stand-in for the module's DFU flashing utility (CloudConnectorUtility.exe), run as
// "atmega32u2 erase --force", "atmega32u2 flash <hex> --suppress-bootloader-mem" and
// "atmega32u2 launch". It acts on the module's line in the device list (STANDIN_DEVICES): a line
// "ATmega32U2" is the module in DFU mode with firmware, "ATmega32U2 no firmware" without.
using System;
using System.Collections.Generic;
using System.IO;
using StandIn;

namespace CloudConnectorUtility
{
    public static class Program
    {
        private const string Module = "ATmega32U2";
        private const string NoFirmware = Module + " no firmware";

        public static int Main(string[] args)
        {
            List<string> devices = DeviceList.Read();
            int module = devices.FindIndex(l => l.StartsWith(Module, StringComparison.OrdinalIgnoreCase));
            if (args.Length < 2 || !args[0].Equals(Module, StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("usage: atmega32u2 erase --force | flash <hex file> --suppress-bootloader-mem | launch");
                return 2;
            }
            if (module < 0)
            {
                Console.Error.WriteLine("dfu-programmer: no device present.");
                return 3;
            }
            switch (args[1])
            {
                case "erase":
                    devices[module] = NoFirmware;
                    Console.WriteLine("Erasing flash...  Success");
                    break;
                case "flash":
                    // Only the file's existence is checked, and the flag after it is never read.
                    // The count printed is the file's size on disk, whereas dfu-programmer parses
                    // the Intel hex and reports the bytes of the image it writes.
                    if (args.Length < 3 || !File.Exists(args[2]))
                    {
                        Console.Error.WriteLine("Error opening the file: " + (args.Length < 3 ? "" : args[2]));
                        return 4;
                    }
                    devices[module] = Module;
                    Console.WriteLine("Validating...  " + new FileInfo(args[2]).Length + " bytes used");
                    break;
                case "launch":
                    if (devices[module] == Module)
                    {
                        devices.RemoveAt(module);
                        Console.WriteLine("Launching the firmware: the module left DFU mode.");
                    }
                    else
                    {
                        Console.WriteLine("The module has no firmware: it stays in DFU mode.");
                    }
                    break;
                default:
                    Console.Error.WriteLine("Unknown command: " + args[1]);
                    return 2;
            }
            DeviceList.Write(devices);
            return 0;
        }
    }
}
