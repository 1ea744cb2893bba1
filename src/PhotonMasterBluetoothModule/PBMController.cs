/*
 * Talks to a device over a serial port: it looks up the port name through COMPortInfo, opens a new
 * SerialPort at 38400 baud, writes an ASCII command and gathers the reply in a DataReceived
 * handler attached for that command. Replies go to subscribers of SerialDataReceived, which are
 * wired to a CommandController or a MainForm, as LccCommandEventArgs holding either text or raw
 * bytes. A command method expects isConnected or initSerialPort to have opened the port first.
 * Several of the handlers close the port once enough characters arrive, so the next command needs
 * a fresh port. executeCommand picks the reply handling from the third character of the command.
 */
namespace PhotonMasterBluetoothModule
{
using log4net;
using System;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using WebServiceController;

public class PBMController
{
    private const string _CLASS_NAME = "PBMController";
    private int baudRate = 38400;
    /// <summary>
    /// Loop flag for Read. It is set false once a read returns more than 4 characters and is never
    /// set back to true.
    /// </summary>
    private bool isContinue = true;
    /// <summary>
    /// Stage of the multi-step RLU exchanges. It is shared by the handlers of
    /// executeCaptureRLUCommand and executeCaptureRLUProcess, and each of them resets it to 1
    /// before writing.
    /// </summary>
    private int step = 1;
    public static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    public string version;
    private string portName;
    private SerialPort serialPort;
    /// <summary>
    /// Last text read by Read or by the RLU handlers. It is shared between them and overwritten on
    /// every read.
    /// </summary>
    private string receivedData;
    public event SerialDataReceivedHandler SerialDataReceived;

    /// <summary>
    /// Building the controller already looks for the device port, opens it and sends the firmware
    /// query, which blocks for about a second.
    /// </summary>
    public PBMController()
    {
        this.setVersion();
    }

    /// <summary>
    /// version stays null when no device port is found or the reply is shorter than 6 characters.
    /// </summary>
    public void setVersion()
    {
        if (this.isConnected())
        {
            this.isConnected();
            // The query writes to the port that isConnected has just opened.
            string data = this.executGetPBMFWRevCommand();
            logger.Debug(data);
            if (((data != null) && (data.Length >= 6)))
            {
                logger.Debug("version" + data);
                // Drops the first three and the last three characters of the reply; a shorter
                // reply leaves the version unset. For example, a 10-character reply leaves the
                // 4 characters at positions 3 to 6.
                this.version = data.Substring(3, (data.Length - 6));
            }
        }
    }

    /// <summary>
    /// Each call adds one more subscription, so wiring the same controller twice delivers every
    /// reply twice.
    /// </summary>
    public void setupSerialDataReceivedeventHandler(CommandController commandController)
    {
        this.SerialDataReceived += new SerialDataReceivedHandler(commandController.OnSerialDataReceived);
    }

    /// <summary>
    /// A null form is skipped here; the CommandController overload has no such check.
    /// </summary>
    public void setupSerialDataReceivedeventHandler(CloudConnector.MainForm form)
    {
        if (form != null)
        {
            this.SerialDataReceived += new SerialDataReceivedHandler(form.OnSerialDataReceived);
        }
    }

    /// <summary>
    /// With no subscribers the reply is dropped without a trace.
    /// </summary>
    private void raiseAppSerialDataEvent(string result)
    {
        if (this.SerialDataReceived != null)
        {
            this.SerialDataReceived(this, new LccCommandEventArgs(result));
        }
    }

    /// <summary>
    /// Byte form used by the binary read handlers.
    /// </summary>
    private void raiseAppSerialDataEvent(byte[] result)
    {
        if (this.SerialDataReceived != null)
        {
            this.SerialDataReceived(this, new LccCommandEventArgs(result));
            logger.Debug("where am I raiseAppSerialDataEvent");
        }
    }

    /// <summary>
    /// This also overwrites portName with the DFU port name, so a later initSerialPort would open
    /// that port.
    /// </summary>
    public bool isDFUMode()
    {
        bool result = false;
        this.portName = COMPortInfo.getAtmelDFUPort();
        if (!string.IsNullOrEmpty(this.portName))
        {
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Every call replaces the port through initSerialPort, which disposes the old port and with it
    /// every handler attached to it. Errors from the port lookup are swallowed and give false.
    /// </summary>
    public bool isConnected()
    {
        bool result = false;
        try
        {
            this.portName = COMPortInfo.getPBMCOMPort();
            if (!string.IsNullOrEmpty(this.portName))
            {
                result = this.initSerialPort();
            }
        }
        catch (Exception)
        {
        }
        return result;
    }

    public bool initSerialPort()
    {
        bool result = false;
        logger.Debug("port name" + this.portName);
        if (this.serialPort != null)
        {
            logger.Debug("serial port name" + this.serialPort.PortName);
            logger.Debug("serial port is open" + this.serialPort.IsOpen.ToString());
            logger.Debug("baudRatee" + this.baudRate.ToString());
        }
        try
        {
            // An open port or no port at all leads to a new SerialPort: the open one is closed
            // first, then a fresh one is set up at 38400 baud, 8 data bits, no parity, one stop
            // bit. A closed one is replaced too, not reopened, so that the DataReceived handlers
            // of earlier commands do not stay attached to it.
            if (((this.serialPort != null) && this.serialPort.IsOpen) || (this.serialPort == null))
            {
                logger.Debug("serial port is open. hence closing - inside open / null");
                this.closeSerialPort();
                this.serialPort = null;
                this.serialPort = new SerialPort(this.portName, this.baudRate, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
                // These timeouts bind synchronous Read and Write calls; a Write still waiting
                // after 500 ms throws, and the command method logs the error.
                this.serialPort.ReadTimeout = 15000;
                this.serialPort.WriteTimeout = 500;
                this.serialPort.DtrEnable = true;
                logger.Debug("new serial port name" + this.serialPort.PortName);
                logger.Debug("new serial port is open" + this.serialPort.IsOpen.ToString());
                this.serialPort.Open();
                result = true;
            }
            else if ((this.serialPort != null) && !this.serialPort.IsOpen)
            {
                this.closeSerialPort();
                this.serialPort = null;
                result = this.initSerialPort();
            }
        }
        catch (Exception exception)
        {
            // If Open throws, for example because the port is busy, the field keeps the unopened
            // port object and the result is false.
            logger.Error("Error", exception);
        }
        return result;
    }

    /// <summary>
    /// Same lookup as isConnected, but no port is opened. It still overwrites portName.
    /// </summary>
    public bool isPBMMode()
    {
        bool result = false;
        try
        {
            this.portName = COMPortInfo.getPBMCOMPort();
            if (!string.IsNullOrEmpty(this.portName))
            {
                result = true;
            }
        }
        catch (Exception)
        {
        }
        return result;
    }

    /// <summary>
    /// Returns true when no port exists as well; false only when Dispose or Close throws.
    /// </summary>
    public bool closeSerialPort()
    {
        bool result = false;
        try
        {
            if (this.serialPort != null)
            {
                this.serialPort.Dispose();
                this.serialPort.Close();
                GC.SuppressFinalize(this);
                this.serialPort = null;
            }
            result = true;
        }
        catch (Exception)
        {
        }
        return result;
    }

    /// <summary>
    /// Looks at the character at index 2; for example, "04O…" is handled as a capture. A null
    /// command or one shorter than 3 characters throws here, and nothing catches it. S, Q and R all
    /// share the binary read.
    /// </summary>
    public void executeCommand(string command)
    {
        switch (command.Substring(2, 1))
        {
            case "O":
                this.executeCaptureRLUCommand(command);
                break;


            case "S":
                this.executeGetLastCapturedRLUCommand(command);
                break;


            case "Q":
                this.executeGetLastCapturedRLUCommand(command);
                break;


            case "R":
                this.executeGetLastCapturedRLUCommand(command);
                break;


            default:
                this.executeSampleCommand(command);
                break;
        }
    }

    /// <summary>
    /// The buffer and counter are local per call and captured by the handler, so each command keeps
    /// its own reply.
    /// </summary>
    public void executeSampleCommand(string command)
    {
        string stringBuffer = string.Empty;
        int currentIndex = 0;
        try
        {
            this.serialPort.DataReceived += delegate (object sender, SerialDataReceivedEventArgs e) {
                try
                {
                    string chunk = this.serialPort.ReadExisting();
                    int count = chunk.Length;
                    stringBuffer += chunk;
                    currentIndex += count;
                    // The total over all chunks counts, not the size of one chunk. For example,
                    // chunks of 1 and then 3 characters raise a 4-character reply on the second
                    // chunk, and closing the port leaves later bytes unread.
                    if (currentIndex >= 2)
                    {
                        this.raiseAppSerialDataEvent(stringBuffer);
                        stringBuffer = string.Empty;
                        currentIndex = 0;
                        this.serialPort.Close();
                    }
                }
                catch (Exception exception)
                {
                    logger.Error(exception.Message, exception);
                }
            };
            // The handler is attached before the write, so a fast reply is not missed. A null port
            // throws a NullReferenceException, which is logged.
            this.serialPort.Write(command.ToCharArray(), 0, command.Length);
        }
        catch (Exception exception)
        {
            logger.Error(exception.Message, exception);
        }
    }

    /// <summary>
    /// Sends the firmware revision query and waits 1000 ms. It returns whatever arrived in
    /// that time, which may be empty. The handler closes the port once 8 characters have arrived.
    /// </summary>
    public string executGetPBMFWRevCommand()
    {
        string command = "04CA7\r";
        string stringBuffer = string.Empty;
        int currentIndex = 0;
        new Thread(new ThreadStart(this.Read));
        try
        {
            // If fewer than 8 characters arrive, the port stays open and this handler stays
            // attached after the method returns.
            this.serialPort.DataReceived += delegate (object sender, SerialDataReceivedEventArgs e) {
                try
                {
                    string chunk = this.serialPort.ReadExisting();
                    int count = chunk.Length;
                    stringBuffer += chunk;
                    currentIndex += count;
                    if (currentIndex >= 8)
                    {
                        this.serialPort.Close();
                    }
                }
                catch (Exception exception)
                {
                    logger.Error(exception.Message, exception);
                }
            };
            this.serialPort.Write(command.ToCharArray(), 0, command.Length);
            // The caller thread waits here while the port's event thread fills stringBuffer.
            Thread.Sleep(1000);
        }
        catch (Exception exception)
        {
            logger.Error(exception.Message, exception);
        }
        return stringBuffer;
    }

    /// <summary>
    /// Same exchange as the firmware query but with the ID command. The reply is trimmed by three
    /// characters at each end; a reply shorter than 6 characters gives an empty ID.
    /// </summary>
    public string executeGetPBMID()
    {
        string command = "04BA6\r";
        string stringBuffer = string.Empty;
        int currentIndex = 0;
        new Thread(new ThreadStart(this.Read));
        try
        {
            this.serialPort.DataReceived += delegate (object sender, SerialDataReceivedEventArgs e) {
                try
                {
                    string chunk = this.serialPort.ReadExisting();
                    int count = chunk.Length;
                    stringBuffer += chunk;
                    currentIndex += count;
                    if (currentIndex >= 8)
                    {
                        this.serialPort.Close();
                    }
                }
                catch (Exception exception)
                {
                    logger.Error(exception.Message, exception);
                }
            };
            this.serialPort.Write(command.ToCharArray(), 0, command.Length);
            Thread.Sleep(1000);
        }
        catch (Exception exception)
        {
            logger.Error(exception.Message, exception);
        }
        // For example, an 8-character reply gives the 2 characters at positions 3 and 4.
        return stringBuffer.Length >= 6 ? stringBuffer.Substring(3, stringBuffer.Length - 6) : string.Empty;
    }

    /// <summary>
    /// Reads until one read returns more than 4 characters. Because isContinue is never reset, a
    /// second run returns at once. Read errors are logged and the loop goes on.
    /// </summary>
    public void Read()
    {
        while (this.isContinue)
        {
            try
            {
                this.receivedData = this.serialPort.ReadExisting();
                if (this.receivedData.Length > 4)
                {
                    this.isContinue = false;
                }
            }
            catch (Exception exception)
            {
                logger.Error(exception.Message, exception);
            }
        }
    }

    /// <summary>
    /// Two-stage text exchange: the first reply of at least 7 characters is raised, the counters
    /// reset and step moves to 2; the second reply of at least 7 characters is raised and the port
    /// is closed.
    /// </summary>
    public void executeCaptureRLUCommand(string command)
    {
        // The port is reopened first, so the new handler is the only one on the new port.
        this.isConnected();
        this.step = 1;
        string stringBuffer = string.Empty;
        int receivedDataLength = 0;
        int currentIndex = 0;
        try
        {
            this.serialPort.DataReceived += delegate (object sender, SerialDataReceivedEventArgs e) {
                try
                {
                    switch (this.step)
                    {
                        case 1:
                            this.receivedData = this.serialPort.ReadExisting();
                            receivedDataLength = this.receivedData.Length;
                            stringBuffer += this.receivedData;
                            currentIndex += receivedDataLength;
                            if (currentIndex >= 7)
                            {
                                this.raiseAppSerialDataEvent(stringBuffer);
                                currentIndex = 0;
                                stringBuffer = string.Empty;
                                this.step = 2;
                            }
                            break;


                        case 2:
                            this.receivedData = this.serialPort.ReadExisting();
                            receivedDataLength = this.receivedData.Length;
                            stringBuffer += this.receivedData;
                            currentIndex += receivedDataLength;
                            if (currentIndex >= 7)
                            {
                                this.raiseAppSerialDataEvent(stringBuffer);
                                this.serialPort.Close();
                            }
                            break;
                    }
                }
                catch (Exception exception)
                {
                    // Any read or event error closes the port and ends the exchange.
                    this.serialPort.Close();
                    logger.Error(exception.Message, exception);
                }
            };
            this.serialPort.Write(command.ToCharArray(), 0, command.Length);
        }
        catch (Exception exception)
        {
            logger.Error(exception.Message, exception);
        }
    }

    /// <summary>
    /// Unlike executeCaptureRLUCommand, this method does not reopen the port, so the caller must
    /// have opened it. It always returns true, and results arrive only through the event.
    /// </summary>
    public bool executeCaptureRLUProcess(string command)
    {
        this.step = 1;
        string stringBuffer = string.Empty;
        int receivedDataLength = 0;
        int currentIndex = 0;
        try
        {
            this.serialPort.DataReceived += delegate (object sender, SerialDataReceivedEventArgs e) {
                try
                {
                    switch (this.step)
                    {
                        case 1:
                            this.receivedData = this.serialPort.ReadExisting();
                            receivedDataLength = this.receivedData.Length;
                            stringBuffer += this.receivedData;
                            currentIndex += receivedDataLength;
                            if (currentIndex >= 7)
                            {
                                // The step-1 reply is matched by substring. One code waits,
                                // requests the result and jumps to step 3; another moves to step 2
                                // silently; two others close the port. Any other text keeps
                                // accumulating.
                                if (stringBuffer.Contains("05O5E9"))
                                {
                                    // The handler pauses 13 seconds before it sends the result
                                    // request.
                                    Thread.Sleep(13000);
                                    this.serialPort.Write("04PB4\r".ToCharArray(), 0, "04PB4\r".Length);
                                    this.raiseAppSerialDataEvent(stringBuffer);
                                    currentIndex = 0;
                                    stringBuffer = string.Empty;
                                    this.step = 3;
                                }
                                else if (stringBuffer.Contains("05O1E5"))
                                {
                                    currentIndex = 0;
                                    stringBuffer = string.Empty;
                                    this.step = 2;
                                }
                                else if (stringBuffer.Contains("05O3E7") || stringBuffer.Contains("05O0E4"))
                                {
                                    // These codes end the exchange without raising any event, so
                                    // subscribers receive nothing.
                                    this.serialPort.Close();
                                }
                            }
                            break;


                        case 2:
                            this.receivedData = this.serialPort.ReadExisting();
                            receivedDataLength = this.receivedData.Length;
                            stringBuffer += this.receivedData;
                            currentIndex += receivedDataLength;
                            if (currentIndex >= 7)
                            {
                                // Only these completion codes move on to the result request;
                                // any other text keeps accumulating without a match.
                                if (stringBuffer.Contains("05O2E6") || stringBuffer.Contains("05O5E9"))
                                {
                                    this.serialPort.Write("04PB4\r".ToCharArray(), 0, "04PB4\r".Length);
                                    currentIndex = 0;
                                    stringBuffer = string.Empty;
                                    this.step = 3;
                                }
                            }
                            break;


                        case 3:
                            this.receivedData = this.serialPort.ReadExisting();
                            receivedDataLength = this.receivedData.Length;
                            stringBuffer += this.receivedData;
                            currentIndex += receivedDataLength;
                            if (currentIndex >= 10)
                            {
                                // Raises only the 2 characters at index 9 and 10. For example, a
                                // 12-character reply yields its characters 9 and 10, while a
                                // buffer of exactly 10 characters throws in Substring; the catch
                                // logs that and the port stays open.
                                this.raiseAppSerialDataEvent(stringBuffer.Substring(9, 2));
                                currentIndex = 0;
                                stringBuffer = string.Empty;
                                this.serialPort.Close();
                            }
                            break;
                    }
                }
                catch (Exception exception)
                {
                    logger.Error(exception.Message, exception);
                }
            };
            this.serialPort.Write(command.ToCharArray(), 0, command.Length);
        }
        catch (Exception exception)
        {
            logger.Error(exception.Message, exception);
        }
        return true;
    }

    /// <summary>
    /// Binary read into a 64-byte buffer. An event is raised whenever a single chunk holds
    /// at least 5 bytes, and it carries every byte received so far. The buffer is never reset, so
    /// more than 64 bytes in total throw, and the catch closes the port.
    /// </summary>
    public void executeGetLastCapturedRLUCommand(string command)
    {
        int currentIndex = 0;
        byte[] dataBuffer = new byte[64];
        try
        {
            this.serialPort.DataReceived += delegate (object sender, SerialDataReceivedEventArgs e) {
                try
                {
                    int length = this.serialPort.BytesToRead;
                    this.serialPort.Read(dataBuffer, currentIndex, length);
                    currentIndex += length;
                    // The test looks at this chunk's size, not at the total. For example, chunks
                    // of 3 and then 4 bytes raise nothing, and a later 6-byte chunk raises all 13
                    // bytes.
                    if (length >= 5)
                    {
                        byte[] received = new byte[currentIndex];
                        Array.Copy(dataBuffer, 0, received, 0, currentIndex);
                        this.raiseAppSerialDataEvent(received);
                    }
                }
                catch (Exception exception)
                {
                    this.serialPort.Close();
                    logger.Error(exception.Message, exception);
                }
            };
            this.serialPort.Write(command.ToCharArray(), 0, command.Length);
        }
        catch (Exception exception)
        {
            logger.Error(exception.Message, exception);
        }
    }

    /// <summary>
    /// Same binary read as executeGetLastCapturedRLUCommand, with an extra debug read after the
    /// write.
    /// </summary>
    public void executeRLUCommand(string command)
    {
        int currentIndex = 0;
        byte[] dataBuffer = new byte[64];
        try
        {
            this.serialPort.DataReceived += delegate (object sender, SerialDataReceivedEventArgs e) {
                try
                {
                    int length = this.serialPort.BytesToRead;
                    this.serialPort.Read(dataBuffer, currentIndex, length);
                    currentIndex += length;
                    if (length >= 5)
                    {
                        byte[] received = new byte[currentIndex];
                        Array.Copy(dataBuffer, 0, received, 0, currentIndex);
                        this.raiseAppSerialDataEvent(received);
                    }
                }
                catch (Exception exception)
                {
                    this.serialPort.Close();
                    logger.Error(exception.Message, exception);
                }
            };
            this.serialPort.Write(command.ToCharArray(), 0, command.Length);
            // ReadExisting takes whatever has already arrived out of the port buffer, so the
            // handler never sees those bytes.
            logger.Debug("End of method RLU command" + this.serialPort.ReadExisting());
        }
        catch (Exception exception)
        {
            logger.Error(exception.Message, exception);
        }
    }

    /// <summary>
    /// Signature of SerialDataReceived; the sender is the controller.
    /// </summary>
    public delegate void SerialDataReceivedHandler(object source, LccCommandEventArgs e);
}
}
