// Stand-in for the PhotonMaster instrument behind the FTDI stand-in. It is plugged in while the
// device list has a line starting with "PhotonMaster", and its door is open while that line says
// "door open". Each command byte is answered from its own state: the byte echoed, then for STATUS
// the raw temperature (2 bytes), for COUNT the photon count (4 bytes), for VERSION 8 characters,
// for the door check 1 (open) or 0. The count grows with time while the PMT is on.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using StandIn;

namespace FTD2XX_NET
{
    internal class SimulatedPhotonMaster
    {
        public static readonly SimulatedPhotonMaster Instance = new SimulatedPhotonMaster();

        private const string Version = "PM 2.1.0";
        private readonly Queue<byte> answer = new Queue<byte>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly Random noise = new Random();
        private bool pmtOn;
        private bool goLED;
        private bool stopLED;
        private double photonCount;
        private double countedUntil;

        private string Line
        {
            get { return DeviceList.Read().FirstOrDefault(l => l.StartsWith("PhotonMaster", StringComparison.OrdinalIgnoreCase)); }
        }

        public bool IsPlugged
        {
            get { return Line != null; }
        }

        public bool IsDoorOpen
        {
            get { string line = Line; return line != null && line.IndexOf("door open", StringComparison.OrdinalIgnoreCase) >= 0; }
        }

        public void Receive(byte command)
        {
            lock (this)
            {
                Count();
                switch (command)
                {
                    case 0x00: Answer(command, BitConverter.GetBytes((ushort)(620 + noise.Next(8)))); break;
                    case 0x01: Answer(command, BitConverter.GetBytes((uint)photonCount)); break;
                    case 0x02: photonCount = 0; Answer(command); break;
                    case 0x03: pmtOn = true; Answer(command); break;
                    case 0x04: pmtOn = false; Answer(command); break;
                    case 0x05: goLED = true; Answer(command); break;
                    case 0x06: Answer(command); break;
                    case 0x07: goLED = false; Answer(command); break;
                    case 0x08: Answer(command, Encoding.ASCII.GetBytes(Version)); break;
                    case 0x09: stopLED = true; Answer(command); break;
                    case 0x0A: stopLED = false; Answer(command); break;
                    case 0x4C: Answer(command, new byte[] { (byte)(IsDoorOpen ? 1 : 0) }); break;
                }
            }
        }

        public int Send(byte[] buffer, int length)
        {
            lock (this)
            {
                int sent = 0;
                while (sent < length && answer.Count > 0)
                {
                    buffer[sent++] = answer.Dequeue();
                }
                return sent;
            }
        }

        private void Answer(byte command, params byte[] data)
        {
            answer.Enqueue(command);
            foreach (byte b in data)
            {
                answer.Enqueue(b);
            }
        }

        /// <summary>
        /// About a thousand photons a millisecond reach the PMT while it is on (with the door shut
        /// the sample glows; with it open the room light adds as much again).
        /// </summary>
        private void Count()
        {
            double now = clock.Elapsed.TotalMilliseconds;
            if (pmtOn)
            {
                photonCount += (now - countedUntil) * (900 + noise.Next(200)) * (IsDoorOpen ? 2 : 1);
            }
            countedUntil = now;
        }
    }
}
