// Stand-in for the FTDI driver's .NET wrapper (FTD2XX_NET), which no package registry serves.
// It has only the members PhotonMasterController calls, in the wrapper's forms (status results,
// counts by ref). Behind it stands one simulated PhotonMaster (SimulatedPhotonMaster), present
// while the device list (STANDIN_DEVICES) has a PhotonMaster line.
using System;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE = 1,
            FT_DEVICE_NOT_FOUND = 2,
            FT_DEVICE_NOT_OPENED = 3,
            FT_IO_ERROR = 4
        }

        private bool isOpen;

        public bool IsOpen
        {
            get { return isOpen; }
        }

        public FT_STATUS GetNumberOfDevices(ref UInt32 devcount)
        {
            devcount = SimulatedPhotonMaster.Instance.IsPlugged ? 1u : 0u;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByIndex(UInt32 index)
        {
            if (index != 0 || !SimulatedPhotonMaster.Instance.IsPlugged)
            {
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
            isOpen = true;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            if (!isOpen)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
            isOpen = false;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetBaudRate(UInt32 BaudRate)
        {
            return Check();
        }

        public FT_STATUS SetTimeouts(UInt32 ReadTimeout, UInt32 WriteTimeout)
        {
            return Check();
        }

        public FT_STATUS Write(byte[] dataBuffer, Int32 numBytesToWrite, ref UInt32 numBytesWritten)
        {
            numBytesWritten = 0;
            FT_STATUS status = Check();
            if (status == FT_STATUS.FT_OK)
            {
                for (int i = 0; i < numBytesToWrite; i++)
                {
                    SimulatedPhotonMaster.Instance.Receive(dataBuffer[i]);
                }
                numBytesWritten = (UInt32)numBytesToWrite;
            }
            return status;
        }

        /// <summary>
        /// Gives what the instrument has answered so far, up to numBytesToRead; fewer bytes when
        /// it has no more (as after a read time-out).
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, UInt32 numBytesToRead, ref UInt32 numBytesRead)
        {
            numBytesRead = 0;
            FT_STATUS status = Check();
            if (status == FT_STATUS.FT_OK)
            {
                numBytesRead = (UInt32)SimulatedPhotonMaster.Instance.Send(dataBuffer, (int)numBytesToRead);
            }
            return status;
        }

        private FT_STATUS Check()
        {
            if (!isOpen)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            return SimulatedPhotonMaster.Instance.IsPlugged ? FT_STATUS.FT_OK : FT_STATUS.FT_IO_ERROR;
        }
    }
}
