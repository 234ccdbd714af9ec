using System;
using System.Globalization;
using System.IO.Ports;
using System.Threading;

namespace AdokSerialPort
{
    /// <summary>
    /// The serial link to the vision side: opens the port with a number of tries, writes requests
    /// and collects the bytes of an answer into a payload buffer on a background thread.
    /// </summary>
    public class AdokSerialPort
    {
        private readonly SerialPort port;
        private readonly int openMaxTries;
        private readonly string logFilePath;

        private Thread listener;
        private volatile bool listening;

        /// <summary>
        /// Room for more than the 6 bytes of an answer, so that a longer answer shows as another count.
        /// </summary>
        public byte[] incomingSerialData_payload = new byte[256];
        public int incomingSerialData_payloadIndex;

        public AdokSerialPort(string portName, int baudRate, int dataBits, Parity parity, StopBits stopBits,
                              Handshake handshake, int readTimeout, int writeTimeout, int openMaxTries, string logFilePath)
        {
            port = new SerialPort(portName, baudRate, parity, dataBits, stopBits)
            {
                Handshake = handshake,
                ReadTimeout = readTimeout,
                WriteTimeout = writeTimeout
            };
            this.openMaxTries = openMaxTries;
            this.logFilePath = logFilePath;
        }

        /// <returns>true once the port is open, false when every try failed</returns>
        public bool StartUART()
        {
            for (int tryNumber = 1; tryNumber <= openMaxTries; tryNumber++)
            {
                try
                {
                    port.Open();
                    return true;
                }
                catch (Exception ex)
                {
                    AppendLineToLog($"Try {tryNumber} of {openMaxTries} to open the serial port {port.PortName} failed: {ex.Message}");
                }
            }
            return false;
        }

        public void WriteArrayToSerialPort(byte[] data)
        {
            port.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Starts a new payload: bytes left waiting from before are dropped, each byte that arrives
        /// from now on is stored at the index, which then advances.
        /// </summary>
        public void StartListeningForPayload()
        {
            StopListeningForPayload();
            incomingSerialData_payloadIndex = 0;
            port.DiscardInBuffer();
            listening = true;
            // Mono never raises SerialPort.DataReceived, so the bytes are read on a thread of our own.
            listener = new Thread(ReceivePayload) { IsBackground = true };
            listener.Start();
        }

        /// <summary>
        /// Once this returns, the payload and its index no longer change.
        /// </summary>
        public void StopListeningForPayload()
        {
            listening = false;
            listener?.Join();
            listener = null;
        }

        public void Close()
        {
            StopListeningForPayload();
            port.Close();
        }

        private void ReceivePayload()
        {
            var buffer = new byte[incomingSerialData_payload.Length];
            while (listening)
            {
                int count;
                try
                {
                    count = port.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue; // read again until told to stop
                }
                for (int i = 0; i < count && incomingSerialData_payloadIndex < incomingSerialData_payload.Length; i++)
                {
                    incomingSerialData_payload[incomingSerialData_payloadIndex] = buffer[i];
                    incomingSerialData_payloadIndex++;
                }
            }
        }

        private void AppendLineToLog(string lineToAppend)
        {
            var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            System.IO.File.AppendAllLines(logFilePath, new[] { "[" + timestamp + " (GMT)] " + lineToAppend });
        }
    }
}
