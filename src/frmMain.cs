/*
 * Runs one region-of-interest calibration request over a serial link, from a borderless,
 * maximized, topmost form, and ends the process with a message box and a log line. The constructor
 * reads the port name from the app config, opens the port and asks the operator to confirm before
 * the form is built. When the form is shown, a loop sends the two-part start request and polls the
 * port's received payload count until it reaches 6 or the timeout passes. It then checks the
 * 6-byte reply field by field and either exits or, on retry, repeats. Every error path goes
 * through one code-to-message mapping and one log writer, and every exit goes through ExitCleanly,
 * which ends the process.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO.Ports;
using System.ServiceProcess;
using System.Windows.Forms;
using AdokSerialPort;

namespace ROICalibrationV3
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Set once in the constructor to a relative name, so the log file resolves against the
        /// process's current directory. It is also handed to the serial port object.
        /// </summary>
        private static string logFilePath;

        private static readonly int baudRate = 115200; // (bits/s)
        private static readonly int numberOfDataBits = 8;
        private static readonly Parity parity = Parity.None;
        private static readonly StopBits numberOfStopBits = StopBits.One;
        private static readonly Handshake handshake = Handshake.None;

        private static readonly int serialReadTimeout = 500; // (millsecond)
        private static readonly int serialWriteTimeout = 500; // (millsecond)

        /// <summary>
        /// Passed unchanged to the AdokSerialPort constructor together with the line settings
        /// above.
        /// </summary>
        private static readonly int serialOpenMaxTries = 3;

        /// <summary>
        /// Only 0 and 1 select a key; any other value leaves the port name empty, which then fails
        /// the COM prefix check with code 10.
        /// </summary>
        private static readonly int comExpressMode = 1; // changes which config coms are read 1 congatec, 0 advantech

        /// <summary>
        /// Sent 500 ms before part 2, never in the same write.
        /// </summary>
        private static readonly byte[] requestROIStart_part1 = new byte[] { 0x43, 0x41, 0x4C, 0x2D, 0x45, 0x4E, 0x44 }; // "CAL-END" start transmission to laptop logiciel
        private static readonly byte[] requestROIStart_part2 = new byte[] { 0x03, 0x20, 0x1B, 0x80 }; // ask for ROI calibration to start

        private static readonly byte[] requestROIStop = new byte[] { 0x03, 0x21, 0x18, 0x03 }; // ask for ROI calibration to stop

        /// <summary>
        /// Compared with differences of GetTimeInMs, so 90000 allows 90 seconds, or about 900 polls
        /// of 100 ms.
        /// </summary>
        private static readonly int adokVisionTimeout = 90000; // in milliseconds

        private static readonly string messageBoxTitle = "Adok ROI Calibration";

        /// <summary>
        /// Public and replaceable so the timeout loop can run on another clock. Ticks are 100 ns,
        /// so TicksPerMillisecond is 10000; 25,000 ticks give 2 ms, with the remainder dropped.
        /// </summary>
        public Func<long> GetTimeInMs = () => DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

        /// <summary>
        /// Static, so every instance shares one writer lock around the log file.
        /// </summary>
        private static System.Threading.ReaderWriterLock locker = new System.Threading.ReaderWriterLock(); //locks logfile access

        public AdokSerialPort.AdokSerialPort serialPort;

        public frmMain()
        {
            // The log path must be set before the first log call, since every error path below
            // also writes to it.
            logFilePath = "roi_log_file.txt";
            AppendLineToLog("*** ROI Calibration uart control program starts ***", true);

            // Check config file to obtain the serial port name
            String serialPortName = "";
            // Each failure below calls ExitWithErrorMessage, which ends the process through
            // Environment.Exit, so later steps never run with a bad port name or a closed port.
            if (comExpressMode == 0)
            {
                serialPortName = retrieveValueFromConfigFile("serialPortNameAdvantech");
            }
            else if (comExpressMode == 1)
            {
                serialPortName = retrieveValueFromConfigFile("serialPortNameCongatec");
            }
            // A missing key has already exited inside retrieveValueFromConfigFile, so this check
            // only sees a value that was found. For example, "com3" passes and "/dev/ttyS0" exits
            // with code 10.
            if (!serialPortName.StartsWith("COM", StringComparison.InvariantCultureIgnoreCase))
            {
                ExitWithErrorMessage("The serial port name key in the config file WAS found but its content is invalid: it must start with \"COM\" (case insensitive)",
                                      errorCode: 10);
            }

            // Open serial port
            serialPort = new AdokSerialPort.AdokSerialPort(
                serialPortName,
                baudRate,
                numberOfDataBits,
                parity,
                numberOfStopBits,
                handshake,
                serialReadTimeout,
                serialWriteTimeout,
                serialOpenMaxTries,
                logFilePath);

            if (!serialPort.StartUART())
            {
                ExitWithErrorMessage("Error when trying to open the Serial Port " + serialPortName,
                                     errorCode: 12);
            }

            // Cancel ends the process before InitializeComponent, so the form never appears.
            if (MessageBox.Show(strings.welcomeMessage, messageBoxTitle, MessageBoxButtons.OKCancel) == DialogResult.Cancel)
            {
                ExitCleanly();
            }


            InitializeComponent();
        }

        /// <summary>
        /// Never returns null. A missing key shows error 11 and ends the process before the return.
        /// </summary>
        private string retrieveValueFromConfigFile(String key)
        {
            // https://docs.microsoft.com/en-us/dotnet/framework/configure-apps/file-schema/appsettings/appsettings-element
            if (ConfigurationManager.AppSettings[key] == null)
            {
                ExitWithErrorMessage($"Could not find application configuration file \"{key}\" key", errorCode: 11);
            }
            return ConfigurationManager.AppSettings[key];
        }

        /// <summary>
        /// The loop has no exit of its own. It ends only through ExitCleanly or
        /// ExitWithErrorMessage, and a Retry answer starts another full request cycle.
        /// </summary>
        private void frmMain_Shown(object sender, EventArgs e)
        {
            while (true)
            {
                // Shows the form again on each pass, because the end of the previous pass hid it.
                Show();
                System.Threading.Thread.Sleep(1000);
                //show until it exits
                //Start the ROI calibration and wait until ADOK V responds or 1min30 elapses

                try
                {
                    // Listening begins before the request is written, and the polling below reads
                    // the payload count that the port object fills in.
                    serialPort.StartListeningForPayload();

                    serialPort.WriteArrayToSerialPort(requestROIStart_part1); // First part of initial command
                    System.Threading.Thread.Sleep(500); // Wait a bit or command can separate into two messages
                    serialPort.WriteArrayToSerialPort(requestROIStart_part2); // Second part of initial command

                    #region Wait for the Answer or Timeout
                    var triggerTimeout = GetTimeInMs();

                    // Runs on the UI thread, so DoEvents keeps the form responsive while waiting.
                    // The wait ends once at least 6 payload bytes arrive or 90 s pass.
                    while (serialPort.incomingSerialData_payloadIndex < 6 && GetTimeInMs() - triggerTimeout < adokVisionTimeout)
                    {
                        Application.DoEvents(); // Refresh the user interface, check if there is something to process
                        System.Threading.Thread.Sleep(100); // Wait a bit
                    }
                    #endregion

                    serialPort.StopListeningForPayload();

                    #region Analyze the Answer or Timeout
                    var (success, failureMessage) = HandleAnswerOrTimeout();
                    // The form is topmost and maximized, so it is hidden before the result message
                    // box is shown.
                    Hide();

                    if (success)
                    {
                        MessageBox.Show(strings.roiSuccessMessage, messageBoxTitle);
                        ExitCleanly();
                    }
                    else
                    {
                        if (MessageBox.Show(failureMessage, messageBoxTitle, MessageBoxButtons.RetryCancel) != DialogResult.Retry)
                        {
                            ExitCleanly();
                        }
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    Hide();
                    // No code is passed, so the operator sees "[Unknown error]" while the
                    // exception type and text go only to the log.
                    ExitWithErrorMessage($"An error occurred during the calibration process: {ex.GetType()}: {ex.Message}");
                }
            }
        }

        /// <returns>(successWhenTrue, failureMessageWhenFalse)</returns>
        private (bool successWhenTrue, string failureMessageWhenFalse) HandleAnswerOrTimeout()
        {
            // Only exactly 6 bytes are parsed. Fewer or more both fall to the timeout branch with
            // code 6.
            if (serialPort.incomingSerialData_payloadIndex == 6)
            {
                // 6 bytes were received +> success or failure
                // 2 bytes = "OK" in ASCII
                if (serialPort.incomingSerialData_payload[0] != 0x4F || serialPort.incomingSerialData_payload[1] != 0x4B)
                {
                    // Checks run in a fixed order and the first failure wins: prefix (1), length
                    // (2), command (3), then trailer (4).
                    return (false, LogErrorAndGetMessageBoxText("AdokVision: the answer does not start with \"OK\"", errorCode: 1));
                }

                // 1 byte = length of the answer packet.
                else if (serialPort.incomingSerialData_payload[2] != 0x03)
                {
                    return (false, LogErrorAndGetMessageBoxText($"AdokVision: the answer announced an unexpected length. The expected length to be announced is 3 (we received {serialPort.incomingSerialData_payload[2]})", errorCode: 2));
                }

                // 1 byte = Command byte.
                else if (serialPort.incomingSerialData_payload[3] != 0x30 &&
                         serialPort.incomingSerialData_payload[3] != 0x31 &&
                         serialPort.incomingSerialData_payload[3] != 0x32)
                {
                    return (false, LogErrorAndGetMessageBoxText($"AdokVision: the answer command byte is invalid : it should be either 0x30 or 0x31 or 0x32 (we received {serialPort.incomingSerialData_payload[3]})", errorCode: 3));
                }

                // 2 bytes = CRC
                else if (!((serialPort.incomingSerialData_payload[3] == 0x30 && serialPort.incomingSerialData_payload[4] == 0x28 && serialPort.incomingSerialData_payload[5] == 0x00) || // CRC for CommandByte 0x30
                            (serialPort.incomingSerialData_payload[3] == 0x31 && serialPort.incomingSerialData_payload[4] == 0x2B && serialPort.incomingSerialData_payload[5] == 0x83) || // CRC for CommandByte 0x31
                            (serialPort.incomingSerialData_payload[3] == 0x32 && serialPort.incomingSerialData_payload[4] == 0xAB && serialPort.incomingSerialData_payload[5] == 0x81)))   // CRC for CommandByte 0x32
                {
                    return (false, LogErrorAndGetMessageBoxText($"AdokVision: the answer CRC16 is incorrect", errorCode: 4));
                }

                // Reached only after all four checks pass. Only 0x30 returns success, and only it
                // is logged without an error code.
                switch (serialPort.incomingSerialData_payload[3])
                {
                    case 0x30: // Calibration Succeed
                        AppendLineToLog("AdokVision indicated that the calibration SUCCEEDED");
                        return (true, "");
                    case 0x31: // Calibration Failed
                        return (false, LogErrorAndGetMessageBoxText("AdokVision: AdokVision indicated that the calibration FAILED", errorCode: 5));
                    case 0x32: // Incorrect CRC
                        return (false, LogErrorAndGetMessageBoxText("AdokVision: AdokVision indicated that it received an incorrect CRC", errorCode: 7));
                    default:
                        return (false, "");
                }
            }
            else
            {
                // Timeout
                return (false, LogErrorAndGetMessageBoxText("AdokVision: the timeout is OVER; AdokVision failed to answer", errorCode: 6));
            }
            
        }

        /// <summary>
        /// Maps a code to the French operator text and logs the English detail. Codes 1 to 7 get
        /// the calibration failure prefix; 10 to 12 are startup errors. Nothing is thrown.
        /// </summary>
        private string LogErrorAndGetMessageBoxText(string errorMessageLog, int errorCode = 0)
        {
            String errorMessageMsgBox;
            // Codes 1 to 7 get the shared failure prefix and 10 to 12 do not. Any other code,
            // including the default 0, gives "[Unknown error]". For example, code 2 gives the
            // prefix followed by roiError_2.
            switch (errorCode)
            {
                case 1:
                    errorMessageMsgBox = strings.roiFailureMessagePrefix + strings.roiError_1;
                    break;
                case 2:
                    errorMessageMsgBox = strings.roiFailureMessagePrefix + strings.roiError_2;
                    break;
                case 3:
                    errorMessageMsgBox = strings.roiFailureMessagePrefix + strings.roiError_3;
                    break;
                case 4:
                    errorMessageMsgBox = strings.roiFailureMessagePrefix + strings.roiError_4;
                    break;
                case 5:
                    errorMessageMsgBox = strings.roiFailureMessagePrefix + strings.roiError_5;
                    break;
                case 6:
                    errorMessageMsgBox = strings.roiFailureMessagePrefix + strings.roiError_6;
                    break;
                case 7:
                    errorMessageMsgBox = strings.roiFailureMessagePrefix + strings.roiError_7;
                    break;
                case 10:
                    errorMessageMsgBox = strings.otherError_10;
                    break;
                case 11:
                    errorMessageMsgBox = strings.otherError_11;
                    break;
                case 12:
                    errorMessageMsgBox = strings.otherError_12;
                    break;
                default:
                    errorMessageMsgBox = "[Unknown error]";
                    break;
            }

            // The detailed text goes only to the log, while the caller receives the mapped text
            // for display.
            AppendLineToLog(errorMessageLog);
            return errorMessageMsgBox;
        }
        private void ExitWithErrorMessage(string errorMessageLog, int errorCode = 0)
        {
            // The mapped text is shown before exiting, so the operator sees it before the process
            // ends.
            MessageBox.Show(LogErrorAndGetMessageBoxText(errorMessageLog, errorCode), messageBoxTitle);
            ExitCleanly();
        }

        private void AppendLineToLog(string lineToAppend, bool newline = false)
        {
            Console.WriteLine(lineToAppend);

            // Timestamps use UTC with fixed millisecond precision and the invariant culture, so
            // entries look the same on any locale.
            var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

            // The log gets a blank line before the entry because AppendAllLines also ends the
            // entry with a line break. The constructor uses this to separate runs.
            var newlinePrefix = newline ? "\n" : "";
            var lineToWrite = newlinePrefix + "[" + timestamp + " (GMT)] " + lineToAppend;
            try
            {
                // With a timeout of Int32.MaxValue, the call waits for the lock instead of giving
                // up.
                locker.AcquireWriterLock(Int32.MaxValue);
                System.IO.File.AppendAllLines(logFilePath, new[] { lineToWrite });
            }
            finally
            {
                locker.ReleaseWriterLock(); // Unlock
            }
        }


        public void ExitCleanly()
        {
            try
            {
                // serialPort is still null when an exit happens before it is assigned, such as a
                // config error. The NullReferenceException is swallowed so the exit line is still
                // logged.
                serialPort.Close();
            }
            catch (NullReferenceException) { }

            AppendLineToLog("*** ROI Calibration uart control program EXITS ***");
            // Always exits with code 0, even on error paths, and ends the process without
            // returning to the caller.
            Environment.Exit(0);
        }

        private void frmMain_Load(object sender, EventArgs e)
        {

        }
    }
}
