using FTD2XX_NET;
using log4net;
using System;
using System.Reflection;
using System.Text;
using System.Threading;

namespace PhotonMaster
{
    /// <summary>
    /// Runs the PhotonMaster's commands through its FTDI USB chip (see Protocol). A command that
    /// gets no full answer closes the device, so that the next one opens it again.
    /// </summary>
    public class PhotonMasterController
    {
        public static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const int integrationTime = 1000; // ms the photons are counted for one RLU reading
        private FTDI ftdi = new FTDI();

        public bool isConnected
        {
            get
            {
                UInt32 deviceCount = 0;
                return ftdi.GetNumberOfDevices(ref deviceCount) == FTDI.FT_STATUS.FT_OK && deviceCount > 0;
            }
        }

        /// <summary>
        /// Opens the first device; true only when this call opened it.
        /// </summary>
        public bool initialzeDevice()
        {
            lock (ftdi)
            {
                return !ftdi.IsOpen && ftdi.OpenByIndex(0) == FTDI.FT_STATUS.FT_OK;
            }
        }

        public void setupDeviceParameters()
        {
            lock (ftdi)
            {
                ftdi.SetBaudRate(9600);
                ftdi.SetTimeouts(1000, 1000);
            }
        }

        /// <summary>
        /// True also when the instrument cannot be asked, so no reading is taken then.
        /// </summary>
        public bool isDoorOpen()
        {
            byte[] answer = execute(Protocol.DOOR_IS_OPEN, 1);
            return answer == null || answer[0] != 0;
        }

        /// <summary>
        /// PMT on, count cleared, photons counted over the integration time, PMT off; -1 when the
        /// instrument fails to answer.
        /// </summary>
        public Int64 readRLU()
        {
            Int64 count = -1;
            if (executeTurnOnPMT() && testClearPhotonCount())
            {
                Thread.Sleep(integrationTime);
                count = getPhotonCount();
            }
            turnOffPMT();
            return count;
        }

        public int getTemperatureRaw()
        {
            byte[] answer = execute(Protocol.STATUS, 2);
            return answer == null ? -1 : BitConverter.ToUInt16(answer, 0);
        }

        public Int64 getPhotonCount()
        {
            byte[] answer = execute(Protocol.COUNT, 4);
            return answer == null ? -1 : (Int64)BitConverter.ToUInt32(answer, 0);
        }

        public string getVersion()
        {
            byte[] answer = execute(Protocol.VERSION, 8);
            return answer == null ? "" : Encoding.ASCII.GetString(answer).Trim();
        }

        public bool testClearPhotonCount()
        {
            return execute(Protocol.CLEAR, 0) != null;
        }

        public bool executeTurnOnPMT()
        {
            return execute(Protocol.TURN_ON_PMT, 0) != null;
        }

        public bool executeTurnOffPMT()
        {
            return execute(Protocol.TURN_OFF_PMT, 0) != null;
        }

        public void turnOffPMT()
        {
            executeTurnOffPMT();
        }

        public bool executeSetGoLED(bool state)
        {
            return execute(state ? Protocol.GO_LED_ON : Protocol.GO_LED_OFF, 0) != null;
        }

        public void setGoLED(bool state)
        {
            executeSetGoLED(state);
        }

        public bool executeSetStopLED(bool state)
        {
            return execute(state ? Protocol.STOP_LED_ON : Protocol.STOP_LED_OFF, 0) != null;
        }

        public void setStopLED(bool state)
        {
            executeSetStopLED(state);
        }

        public bool executeBeep()
        {
            return execute(Protocol.BEEP, 0) != null;
        }

        /// <summary>
        /// Sends the command's code and gives the answer after its echo, or null when the
        /// instrument gives no full answer.
        /// </summary>
        private byte[] execute(Protocol command, int answerLength)
        {
            lock (ftdi)
            {
                if (initialzeDevice())
                {
                    setupDeviceParameters();
                }
                UInt32 written = 0;
                UInt32 read = 0;
                byte[] answer = new byte[answerLength + 1];
                if (ftdi.Write(new byte[] { (byte)command }, 1, ref written) == FTDI.FT_STATUS.FT_OK
                    && ftdi.Read(answer, (UInt32)answer.Length, ref read) == FTDI.FT_STATUS.FT_OK
                    && read == answer.Length && answer[0] == (byte)command)
                {
                    byte[] result = new byte[answerLength];
                    Array.Copy(answer, 1, result, 0, answerLength);
                    return result;
                }
                logger.Debug("PhotonMaster gave no answer to " + command);
                ftdi.Close();
                return null;
            }
        }
    }
}
