using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;

namespace CyvoLor
{
    /// <summary>
    ///     Provides all the necessary communication tools to transmit and receive messages via serial port transactions.
    /// </summary>
    public class SerialTransactor : LineTransactor, IDisposable
    {
        /// <summary>
        ///     The default baud rate of serial connections.
        /// </summary>
        public const int DefaultBaud = 19200;

        /// <summary>
        ///     The default timeout of serial connections.
        /// </summary>
        public const int DefaultTimeout = 100;

        /// <summary>
        ///     The default data bits for serial connections.
        /// </summary>
        public const int DefaultDataBits = 8;

        /// <summary>
        ///     The default parity for serial connections.
        /// </summary>
        public const Parity DefaultParity = Parity.None;

        /// <summary>
        ///     The default stop bits for serial connections.
        /// </summary>
        public const StopBits DefaultStopBits = StopBits.One;

        /// <summary>
        ///     The default handshake for serial connections.
        /// </summary>
        public const Handshake DefaultHandshake = Handshake.None;

        /// <summary>
        ///     The default <see cref="SerialPort.NewLine" /> character for serial connections.
        /// </summary>
        public const string DefaultNewline = "\r";

        /// <summary>
        ///     Initializes a new instance of the <see cref="SerialTransactor" /> class.
        /// </summary>
        /// <param name="port">The user-provided serial port to use.</param>
        public SerialTransactor(SerialPort port)
        {
            // Uses the caller's port with its settings unchanged and only opens it if it is
            // closed.
            Port = port;
            if (!Port.IsOpen) Port.Open();
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="SerialTransactor" /> class.
        /// </summary>
        /// <param name="name">The COM port number.</param>
        /// <param name="baud">The requested baud rate.</param>
        /// <param name="timeout">The timeout for sending and receiving.</param>
        /// <param name="dataBits">The data bits.</param>
        /// <param name="parity">The parity.</param>
        /// <param name="stopBits">The stop bits.</param>
        /// <param name="handshake">The handshake.</param>
        /// <param name="newLine">The character to end lines with.</param>
        public SerialTransactor(string name, int baud = DefaultBaud, int timeout = DefaultTimeout, int dataBits = DefaultDataBits, Parity parity = DefaultParity,
            StopBits stopBits = DefaultStopBits, Handshake handshake = DefaultHandshake, string newLine = DefaultNewline)
        {
            // Any construction or open failure becomes an IOException. ToString handles Port still
            // being null.
            try
            {
                Port = new SerialPort
                {
                    PortName = name,
                    BaudRate = baud,
                    ReadTimeout = timeout,
                    WriteTimeout = timeout,
                    DataBits = dataBits,
                    Parity = parity,
                    StopBits = stopBits,
                    Handshake = handshake,
                    ReceivedBytesThreshold = 1,
                    DtrEnable = false,
                    RtsEnable = false,
                    NewLine = newLine
                };

                Port.Open();
            }
            catch (Exception ex)
            {
                throw new IOException("Failed to establish serial port connection: " + this, ex);
            }
        }

        /// <inheritdoc />
        public override string NewLine
        {
            get => Port.NewLine;
            set => Port.NewLine = value;
        }

        /// <summary>
        ///     Gets or sets the read and write baud used when transmitting and receiving.
        /// </summary>
        public int BaudRate
        {
            get => Port.BaudRate;
            set => Port.BaudRate = value;
        }

        /// <inheritdoc />
        public override int Timeout
        {
            // The setter applies one value to both reads and writes. The getter reports the read
            // timeout.
            get => Port.ReadTimeout;
            set => Port.ReadTimeout = Port.WriteTimeout = value;
        }

        /// <summary>
        ///     Gets or sets the underlying transportation mechanism.
        /// </summary>
        public SerialPort Port { get; set; }

        /// <summary>
        ///     Gets a value indicating whether the port is open for transactions.
        /// </summary>
        public bool IsOpen => Port.IsOpen;

        /// <inheritdoc />
        public void Dispose()
        {
            // Taking Lock makes disposal wait for any code holding it. Port is null afterwards, so
            // later calls on this instance that go through Port fail.
            lock (Lock)
            {
                Port?.Dispose();
                Port = null;
            }
        }

        /// <summary>
        ///     Gets the serial port names available on the system.
        /// </summary>
        /// <returns>A list of available serial port names.</returns>
        /// <seealso cref="SerialPort.GetPortNames" />
        public static List<string> GetPortNames()
        {
            var names = new List<string>(SerialPort.GetPortNames());
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                names.AddRange(Directory.GetFiles(".", "COM*").Select(Path.GetFileName)); // ports linked into the working folder
            return names;
        }

        /// <inheritdoc />
        protected override string ReadLine()
        {
            // Reads reopen a closed port instead of failing.
            if (!Port.IsOpen) Port.Open();
            return Port.ReadLine();
        }

        /// <inheritdoc />
        protected override string ReadExisting()
        {
            if (!Port.IsOpen) Port.Open();
            return Port.ReadExisting();
        }

        /// <inheritdoc />
        protected override void WriteLine(string data)
        {
            if (!Port.IsOpen) Port.Open();
            // Stale input and pending output are discarded first, so the next read sees only bytes
            // that arrive after this line is sent.
            Port.DiscardInBuffer();
            Port.DiscardOutBuffer();
            Port.WriteLine(data);
        }

        /// <inheritdoc />
        public override string ToString()
        {
            if (Port == null)
                return "<null>";

            return $"Port(name: {Port.PortName ?? "<null>"}, baud: {Port.BaudRate}, status: {(Port.IsOpen ? "open" : "closed")})";
        }
    }
}
