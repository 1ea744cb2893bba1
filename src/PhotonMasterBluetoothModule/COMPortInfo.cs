namespace PhotonMasterBluetoothModule
{
using System.Collections.Generic;
using System.Management;
using System.Text.RegularExpressions;

/// <summary>
/// Finds the module among the plug-and-play devices that WMI lists, by its device caption.
/// </summary>
public class COMPortInfo
{
    /// <summary>
    /// The serial port of the module, the "COMn" of a caption such as "PBM (COM3)"; null when it is
    /// not plugged in.
    /// </summary>
    public static string getPBMCOMPort()
    {
        foreach (string caption in getDeviceCaptions())
        {
            Match port = Regex.Match(caption, @"\((COM\d+)\)");
            if (caption.Contains("PBM") && port.Success)
            {
                return port.Groups[1].Value;
            }
        }
        return null;
    }

    /// <summary>
    /// The name of the module's DFU device (its ATmega32U2 boot loader), present only while the
    /// module is in DFU mode; null otherwise.
    /// </summary>
    public static string getAtmelDFUPort()
    {
        foreach (string caption in getDeviceCaptions())
        {
            if (caption.Contains("ATmega32U2"))
            {
                return caption;
            }
        }
        return null;
    }

    private static List<string> getDeviceCaptions()
    {
        List<string> captions = new List<string>();
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_PnPEntity"))
        using (ManagementObjectCollection devices = searcher.Get())
        {
            foreach (ManagementObject device in devices)
            {
                if (device["Caption"] != null)
                {
                    captions.Add(device["Caption"].ToString());
                }
            }
        }
        return captions;
    }
}
}
