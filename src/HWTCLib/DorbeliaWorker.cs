/*
 * Reads measurement packets from a sensor unit over a serial port, turns them into readings,
 * passes each one to event subscribers and appends it to a CSV log file. DoWork runs the read loop
 * on the caller's thread until RequestStop sets the stop flag. Bytes go through Parse into a
 * byte-at-a-time state machine, which builds an 8-byte packet and scales its signed 16-bit value
 * into one of four stored readings. Each completed packet whose checksum matches then raises
 * OnUpdateHWTCData and writes a CSV line. A one-shot timer reopens a new timestamped log file
 * every 24 hours, and Command_ReadData sends a request frame with up to three tries. Set ComPort
 * and SetPath before calling DoWork, because it opens the file and the port from them.
 */
namespace HWTCLib
{
    using System;
    using System.IO;
    using System.IO.Ports;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// Worker class.
    /// </summary>
    public class DorbeliaWorker : IDisposable
    {
        /// <summary>
        /// Set by Dispose(bool) so that a second Dispose or the finalizer skips the release steps.
        /// </summary>
        private bool IsDisposed { get; set; }

        /// <summary>
        /// Passes false, so the finalizer releases no managed members and only sets IsDisposed.
        /// </summary>
        ~DorbeliaWorker()
        {
            /// <summary>
            ///  !!! IMPORTANT !!!
            ///  DO NOT MODIFY THIS FUNCTION.
            /// </summary>
            Dispose(false);
        }

        /// <summary>
        /// Handle to process log messages from library.
        /// Specify handle to this field. Can be null or method.
        /// </summary>
        public event LoggerLib.OnLogging Logging;

        public void Dispose()
        {
            /// <summary>
            ///  !!! IMPORTANT !!!
            ///  DO NOT MODIFY THIS FUNCTION.
            /// </summary>
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closes the serial port before disposing it. Each member is set to null so later null
        /// checks skip it. IsDisposed is set in the finally block, so it becomes true even if one
        /// of the releases throws.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            /// <summary>
            /// !!! IMPORTANT !!!
            /// DO NOT MODIFY THIS FUNCTION.
            /// </summary>
            try
            {
                if (!this.IsDisposed)
                {
                    if (disposing)
                    {
                        // Dispose managed resources
                        // Note: the caller can explicitly release managed resources by calling Dispose() from the application code.
                        // The Dispose() method suppresses finalization of the object. 
                        // If you don’t explicitly call Dispose() (which will be the case when the object is created via component designer),
                        // then the Finalize() method implemented in the class is called when garbage collection occurs.
                        // This is a safety-net to ensure that the resources held by the object are released.

                        if (this._timer != null)
                        {
                            this._timer.Dispose();
                            this._timer = null;
                        }
                        if (this._FileWriter != null)
                        {
                            this._FileWriter.Dispose();
                            this._FileWriter = null;
                        }
                        if (this._serialDevice != null)
                        {
                            this._serialDevice.Close();
                            this._serialDevice.Dispose();
                            this._serialDevice = null;
                        }
                    }
                }
            }
            finally
            {
                this.IsDisposed = true;
            }
        }

        /// <summary>
        /// function to handle log messages (helper function only).
        /// </summary>
        /// <param name="Level">Level of message (info, error, verbose etc)</param>
        /// <param name="messageObj">Message</param>
        /// <param name="args">Message format args</param>
        private void Log(TraceLevel Level, object messageObj, params object[] args)
        {
            // The message is run through string.Format only when args are given, so braces in a
            // path or exception text are kept as they are.
            string message = messageObj.ToString();
            string formattedMessage = args.Length > 0 ? string.Format(message, args) : message;
            if (this.Logging != null)
            {
                this.Logging(Level, formattedMessage);
            }
            else
            {
                // By default trace output goes to the VS output.
                Trace.WriteLine(formattedMessage);
            }
        }

        public delegate void HWTCDataUpdateHandler(object sender, HWTCDataEventArgs e);
        private HWTCDataUpdateHandler hWTCDataUpdateListeners;

        /// <summary>
        /// Adding and removing handlers is lock-free. Each loop reads the current delegate, builds
        /// the combined or reduced delegate, and installs it with CompareExchange only if the field
        /// still holds what was read. If another thread changed it in between, the loop retries
        /// with the newer value.
        /// </summary>
        public event HWTCDataUpdateHandler OnUpdateHWTCData
        {
            add
            {
                HWTCDataUpdateHandler initialHandler = this.hWTCDataUpdateListeners;
                HWTCDataUpdateHandler computedHandler;
                do
                {
                    computedHandler = initialHandler;
                    HWTCDataUpdateHandler newHandler = computedHandler + value;
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref this.hWTCDataUpdateListeners, newHandler, computedHandler);
                } while (initialHandler != computedHandler);
            }

            remove
            {
                HWTCDataUpdateHandler initialHandler = this.hWTCDataUpdateListeners;
                HWTCDataUpdateHandler computedHandler;
                do
                {
                    computedHandler = initialHandler;
                    HWTCDataUpdateHandler newHandler = computedHandler - value;
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref this.hWTCDataUpdateListeners, newHandler, computedHandler);
                } while (initialHandler != computedHandler);
            }
        }

        /// <summary>
        /// Read-only property for logfile created.
        /// </summary>
        public string CurrentFileName { get { return _currentFilename; } private set { this._currentFilename = value; } }
        /// <summary>
        /// Starts empty and changes only after FileInit creates a file, so it stays empty if every
        /// file creation failed.
        /// </summary>
        private string _currentFilename = "";

        public const int RxBufferSize = 100;

        public const byte DATAID_PDIFF      = 0x01;
        public const byte DATAID_PRESSURE   = 0x02;
        public const byte DATAID_TEMP       = 0x04;
        public const byte DATAID_FLOW       = 0x10;

        public const byte  SAMPLETIME_OFF    = 0x00;
        public const byte  SAMPLETIME_10s    = 0x01;
        public const byte  SAMPLETIME_5s     = 0x02;
        public const byte  SAMPLETIME_2s     = 0x03;
        public const byte  SAMPLETIME_1s     = 0x04;
        public const byte  SAMPLETIME_500ms  = 0x05;
        public const byte  SAMPLETIME_200ms  = 0x06;


        /// <summary>
        /// Read by SerialInit as the port name, so it must be set before DoWork.
        /// </summary>
        public string ComPort = "";

        public byte[] RxBuffer = new byte[RxBufferSize];

        //For mockup
        public Timer secondsSimulator;
        /// <summary>
        /// Each instance's simulator timer increments its own counter. It goes up once per second
        /// after DoWork starts, and UpdateListeners copies it into each reading.
        /// </summary>
        public uint seconds;

        // Set path for storing log files.
        private string _path = "";
        /// <summary>
        /// The path is joined to the file name with the directory separator. If it is empty, the
        /// log file is created in the current working directory.
        /// </summary>
        public void SetPath(string path)
        {
            _path = path;
        }

        // timer callback, counts the seconds tick
        public void secondsSimulator_Elapsed(Object stateInfo)
        {
            seconds++;
        }
        /// <summary>
        /// The order matters: the log file is opened first so that readings parsed from the first
        /// serial read have a writer to go to.
        /// </summary>
        public void DoWork()
        {
            Log(TraceLevel.Info, "Serial Port = {0}", ComPort);

            FileInit();
            SerialInit();

            // timer implementation
            secondsSimulator = new Timer(new TimerCallback(secondsSimulator_Elapsed), this, 0, 1000);

            // The 200 ms ReadTimeout ends each blocking Read with a TimeoutException, which is
            // caught and ignored below. So the stop flag is rechecked at least every 200 ms even
            // when the unit sends nothing.
            while (!_shouldStop)
            {
                // read from serial port
                if (_serialDevice.IsOpen == true)
                {
                    try
                    {
                        // reset buffer.
                        Array.Clear(RxBuffer, 0, RxBufferSize);

                        // blocking till RxBufferSize or timeout.
                        int bytesRead = _serialDevice.Read(RxBuffer, 0, RxBufferSize);

                        // Read can return fewer bytes than the buffer holds, so a packet may be
                        // split across reads. This works because the decoder keeps its state
                        // between Parse calls.
                        if (bytesRead > 0)
                        {
                            Parse(RxBuffer, bytesRead);
                        }
                    }
                    catch (TimeoutException)
                    {
                    }
                    catch (Exception exc)
                    {
                        Log(TraceLevel.Info, exc.ToString());
                    }
                }
            }

            // The port is closed here as well as in Dispose. SerialPort.Close on an already closed
            // port does nothing.
            if (_serialDevice.IsOpen == true)
            {
                _serialDevice.Close();
            }
            secondsSimulator.Dispose();

            Log(TraceLevel.Info, "worker thread: terminated gracefully.");
        }

        // Volatile is used as hint to the compiler that this data
        // member will be accessed by multiple threads.
        private volatile bool _shouldStop;

        public void RequestStop()
        {
            _shouldStop = true;
        }

        /**
         * HWTC File control
         */
        StreamWriter _FileWriter;
        /// <summary>
        /// The name carries a year_month_day_hour_minute_second stamp taken from local time, with
        /// the hour from 00 to 23. A StreamWriter with only a path overwrites any file with the
        /// same name. If creation fails, the writer is left null.
        /// </summary>
        void FileInit()
        {
            string destFileName = "";
            string FileStamp = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss");
            if (_path.Length > 0)
            {
                destFileName = _path + Path.DirectorySeparatorChar + "hwtc_log_dorbelia_" + FileStamp + ".csv";
            }
            else
            {
                destFileName = "hwtc_log_dorbelia_" + FileStamp + ".csv";
            }

            // Close old fileWriter
            if (_FileWriter != null)
            {
                _FileWriter.Close();
            }
            // Open new file writer
            try
            {
                // Overwrites the file if it exists.
                _FileWriter = new StreamWriter(destFileName);
                CurrentFileName = destFileName;
                Log(TraceLevel.Info, "File : " + destFileName + " created. ");
            }
            catch (Exception e)
            {
                _FileWriter = null;
                Log(TraceLevel.Info, "Could not create " + destFileName + ". (" + e.ToString() + ")");
            }

            /** Watchdog Timer to maintain a daily log*/
            if (_timer == null)
            {
                // A period of -1 makes the timer fire once. FileCallback calls FileInit again, and
                // Change rearms it, so a new file starts every 24 hours counted from the last
                // FileInit.
                _timer = new Timer(FileCallback, null, TIME_INTERVAL_IN_MILLISECONDS, -1); // start
            }
            else
            {
                _timer.Change(TIME_INTERVAL_IN_MILLISECONDS, -1); // restart
            }
        }

        const long TIME_INTERVAL_IN_MILLISECONDS = 24 * 60 * 60 * 1000; //86,400,000 ms = 24h
        const long TIME_COMMANDTIMEOUT_IN_MILLISECONDS = 5 * 1000; //5,000 ms = 5s
        private Timer _timer;
        private Timer _CommandTimer;
        private readonly object _fileLock = new object();
        private bool _bCommandTimerArmed = false;

        /// <summary>
        /// Runs on a thread-pool thread, separate from the thread running DoWork, so the writer is
        /// swapped under the lock that UpdateListeners writes under.
        /// </summary>
        private void FileCallback(Object state)
        {
            lock (_fileLock) FileInit();
        }

        public void FileFlush()
        {
            try
            {
                // If no file could be opened, the writer is null and the exception is caught here,
                // so the call only logs an error.
                _FileWriter.Flush();
            }
            catch (Exception)
            {
                Log(TraceLevel.Error, "Could flush {0}", CurrentFileName);
            }
        }

        /**
         HWTC Serial Port control
         */
        SerialPort _serialDevice;
        /// <summary>
        /// Sets 9600 baud, 8 data bits, no parity and one stop bit with no handshake. If Open
        /// fails, only an error is logged, and DoWork then finds IsOpen false.
        /// </summary>
        void SerialInit()
        {
            try
            {
                _serialDevice = new SerialPort();

                _serialDevice.PortName = ComPort;
                _serialDevice.BaudRate = 9600;
                _serialDevice.DataBits = 8;
                _serialDevice.Parity = Parity.None;
                _serialDevice.StopBits = StopBits.One;
                _serialDevice.Handshake = Handshake.None;
                _serialDevice.NewLine = "\r\n";
                _serialDevice.ReadTimeout = 200; // [ms]
                _serialDevice.WriteTimeout = 200; // [ms]

                _serialDevice.Open();

            }
            catch (IOException)
            {
                Log(TraceLevel.Error,"Could not open serial device.");
            }
            catch (UnauthorizedAccessException)
            {
                Log(TraceLevel.Error, "Serial device already open.");
            }
            catch (Exception)
            {
                Log(TraceLevel.Error, "Unexpected error opening Serial device.");
            }
        }

        /** decoder statemachine implementation */

        const byte DORBELIA_STX = 0x72;
        /// <summary>
        /// Counts the whole frame: start byte, length, address, telegram type, data id, two data
        /// bytes and checksum.
        /// </summary>
        const byte DORBELIA_MEASUREMENT_LEN = 8;
        const byte DORBELIA_MEASUREMENT_TT = 0x80;
        /// <summary>
        /// Used as the address byte in outgoing command frames.
        /// </summary>
        const byte DORBELIA_BROADCAST = 0xEE;

        const byte CMD_READDATA = 0x00;
        const byte CMD_SET_RUNTIME = 0x01;
        const byte CMD_GET_RUNTIME = 0x02;
        const byte CMD_GET_STATUS = 0x03;

        /// <summary>
        /// Holds the latest value of each quantity. One packet updates only one field, so each
        /// event and CSV line carries the newest of all four, with the other three kept from
        /// earlier packets.
        /// </summary>
        public struct dorbeliadata_t
        {
            public double hwtc_dorbelia_temperature; // 10b atleast.
            public double hwtc_dorbelia_flow;        // 10b
            public double hwtc_dorbelia_diff;        // 10b
            public double hwtc_dorbelia_pressure;    // 10b
            /// <summary>
            /// Field order is temperature, flow, differential pressure, pressure.
            /// </summary>
            public override string ToString()
            {
                //"Temperature,Flow,Differential,Pressur"
                string str = String.Format("{0},{1},{2},{3}",
                                 hwtc_dorbelia_temperature,
                                 hwtc_dorbelia_flow,
                                 hwtc_dorbelia_diff,
                                 hwtc_dorbelia_pressure);
                return str;
            }
        }

        private dorbeliadata_t dorbeliadata;

        /// <summary>
        /// A reading is raw * scale / 16384. The raw value is a signed 16-bit number, so full scale
        /// is about ±2 × scale: temperature up to about ±260, flow about ±80, pressure about ±32
        /// and differential about ±4.
        /// </summary>
        const int PRIROLIN_PSCALE = 16;
        const int PRIROLIN_DIFFSCALE = 2;
        const int PRIROLIN_TSCALE = 130;
        const int PRIROLIN_FSCALE = 40;
        const int PRIROLIN_DIVIDER =  0x4000;

        /// <summary>
        /// The states follow the order of the bytes in a packet. MFS_RESET waits for the start
        /// byte.
        /// </summary>
        enum MFS { MFS_RESET = 0, MFS_LEN, MFS_SID, MFS_TELETYPE, MFS_DATA_ID, MFS_DATA0, MFS_DATA1, MFS_CSUM }

        MFS hwtc_Prirolin_state;
        struct dorbelia_pkt_t
        {
            public int len;
            public int sid;
            public int teletype;
            public int data_id;
            public short data;
            public int csum;
        }
        dorbelia_pkt_t hwtc_dorbelia_pkt;

        /// <summary>
        /// Zeroes the stored readings and puts the decoder back to waiting for a start byte.
        /// </summary>
        void hwtc_Prirolin_Init()
        {
            dorbeliadata.hwtc_dorbelia_temperature = 0;
            dorbeliadata.hwtc_dorbelia_flow = 0;
            dorbeliadata.hwtc_dorbelia_pressure = 0;
            dorbeliadata.hwtc_dorbelia_diff = 0;
            hwtc_Prirolin_state = MFS.MFS_RESET;
        }

        /// <summary>
        /// Only the field matching data_id changes. Example for TEMP with raw 0x2000 (8192): 8192 ×
        /// 130 / 16384 = 65.0. Raw 0xFFFF is -1, giving about -0.0079. An unknown id logs an error,
        /// leaves every reading as it was and returns false.
        /// </summary>
        bool hwtc_Prirolin_processData(dorbelia_pkt_t ppkt)
        {
            switch (ppkt.data_id)
            {
                case DATAID_PDIFF:
                    {
                        dorbeliadata.hwtc_dorbelia_diff = ((double)ppkt.data * PRIROLIN_DIFFSCALE) / PRIROLIN_DIVIDER;
                    }
                    break;
                case DATAID_PRESSURE:
                    {
                        dorbeliadata.hwtc_dorbelia_pressure = ((double)ppkt.data * PRIROLIN_PSCALE) / PRIROLIN_DIVIDER;
                    }
                    break;
                case DATAID_TEMP:
                    {
                        dorbeliadata.hwtc_dorbelia_temperature = ((double)ppkt.data * PRIROLIN_TSCALE) / PRIROLIN_DIVIDER;
                    }
                    break;
                case DATAID_FLOW:
                    {
                        dorbeliadata.hwtc_dorbelia_flow = ((double)ppkt.data * PRIROLIN_FSCALE) / PRIROLIN_DIVIDER;
                    }
                    break;
                default:
                    {
                        Log(TraceLevel.Error, "prirolin unsupported data id");
                        return false;
                    }
            }
            return true;
        }

        /**
         * Decode received byte, update HWTCData on complete packet
         */
        private void hwtc_Prirolin_decoder(byte c)
        {
            switch (hwtc_Prirolin_state)
            {
                case MFS.MFS_RESET:
                    {
                        // Any byte other than 0x72 is dropped here, which is how the decoder
                        // resynchronises after a rejected packet.
                        if (DORBELIA_STX == c)
                        {
                            hwtc_Prirolin_state = MFS.MFS_LEN;
                            // The running checksum starts with the start byte, so it covers every
                            // byte before the checksum byte.
                            hwtc_dorbelia_pkt.csum = DORBELIA_STX;
                        }
                    }
                    break;

                case MFS.MFS_LEN:
                    {
                        hwtc_dorbelia_pkt.len = c;
                        // A wrong length resets to waiting for a start byte. The rejected byte
                        // itself is not re-checked as a possible start byte.
                        if (DORBELIA_MEASUREMENT_LEN != c)
                        {
                            Log(TraceLevel.Error, "Unsupported dorbelias packet!");
                            hwtc_Prirolin_state = MFS.MFS_RESET;                            
                        } else {
                            hwtc_Prirolin_state = MFS.MFS_SID;
                        }
                        hwtc_dorbelia_pkt.csum += c;
                    }
                    break;

                case MFS.MFS_SID:
                    {
                        // Any address value is accepted.
                        hwtc_dorbelia_pkt.sid = c;
                        hwtc_Prirolin_state = MFS.MFS_TELETYPE;
                        hwtc_dorbelia_pkt.csum += c;
                    }
                    break;

                case MFS.MFS_TELETYPE:
                    {
                        hwtc_dorbelia_pkt.teletype = c;
                        if (DORBELIA_MEASUREMENT_TT != c) {
                            Log(TraceLevel.Error, "Unsupported dorbelias packet!");
                            hwtc_Prirolin_state = MFS.MFS_RESET;                            
                        } else {
                            hwtc_Prirolin_state = MFS.MFS_DATA_ID;    
                        }
                        hwtc_dorbelia_pkt.csum += c;
                    }
                    break;

                case MFS.MFS_DATA_ID:
                    {
                        hwtc_dorbelia_pkt.data_id = c;
                        hwtc_Prirolin_state = MFS.MFS_DATA0 ;
                        hwtc_dorbelia_pkt.csum += c;
                    }
                    break;

                case MFS.MFS_DATA0:
                    {
                        // The high byte comes first. The cast keeps the sign, so 0x80 becomes
                        // -32768 and 0x12 becomes 0x1200.
                        hwtc_dorbelia_pkt.data = (short)(c << 8);
                        hwtc_Prirolin_state = MFS.MFS_DATA1 ;
                        hwtc_dorbelia_pkt.csum += c;
                    }
                    break;

                case MFS.MFS_DATA1:
                    {
                        // Adds the low byte. For example, 0x12 then 0x34 gives 0x1234 (4660), and
                        // 0x80 then 0x01 gives -32767.
                        hwtc_dorbelia_pkt.data = (short)(hwtc_dorbelia_pkt.data + (short)(c & 0xFF));
                        hwtc_Prirolin_state = MFS.MFS_CSUM ;
                        hwtc_dorbelia_pkt.csum += c;
                    }
                    break;

                case MFS.MFS_CSUM:
                    {
                        // Only the low 8 bits of the running sum are compared. The log shows the
                        // full int sum as the expected value.
                        if (((byte)hwtc_dorbelia_pkt.csum) != (c))
                        {                            
                            Log(TraceLevel.Error, "dorbelia packet invalid csum ( expected {0}, got {1})", hwtc_dorbelia_pkt.csum, (int)c);
                        }
                        // A packet whose checksum did not match is dropped.
                        else
                        {
                            hwtc_Prirolin_processData(hwtc_dorbelia_pkt);
                            UpdateListeners();
                        }
                        hwtc_Prirolin_state = MFS.MFS_RESET;
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds the published reading from the stored values and the seconds counter. It
        /// invokes subscribers synchronously on the reading thread, then writes one CSV line that
        /// starts with the local time, when a log file could be opened.
        /// </summary>
        private void UpdateListeners()
        {
            HWTCData data = new HWTCData();

            data.hwtc_flow_TappingwaterFlow = dorbeliadata.hwtc_dorbelia_flow;
            data.hwtc_temperature_TappingwaterTemp = dorbeliadata.hwtc_dorbelia_temperature;
            data.hwtc_control_ffw_DistrictHeatingPressureDifferential = dorbeliadata.hwtc_dorbelia_diff;
            data.hwtc_pressure_Value = dorbeliadata.hwtc_dorbelia_pressure;

            data.htwc_seconds = seconds;

            HWTCDataUpdateHandler listeners = hWTCDataUpdateListeners;
            if (listeners != null)
            {
                HWTCDataEventArgs args = new HWTCDataEventArgs(data);
                listeners(this, args);
            }

            lock (_fileLock)
                if (_FileWriter != null) _FileWriter.WriteLine(DateTime.Now.ToString() + "," + dorbeliadata.ToString());
        }

        private void Parse(byte[] data, int len)
        {
            int i = 0;
            for (i = 0; i < len; i++)
            {
                hwtc_Prirolin_decoder(data[i]);
            }
            // Logs only the bytes received in this read, as unpadded hex, for example
            // "0x72,0x8,0x1".
            Log(TraceLevel.Info, String.Join(",", data.Select(x=>String.Format("0x{0:X}", x)).Take(len)));
        }

        public bool SendData(byte[] data)
        {
            try
            {
                _serialDevice.Write(data, 0, data.Length);
                // Blocks about one millisecond per byte sent. At 9600 baud with 8N1 framing, one
                // byte takes about 1.04 ms on the line.
                Thread.Sleep(data.Length); // emulate no events - avoid!
            }
            catch
            {
                return false;
            }
            return true;
        }

        public int Command_ReadData(byte sensor, byte samplerate)
        {
            // The frame is start byte, length 7, broadcast address, the read-data command, the
            // sensor byte, the sample-rate byte and a checksum slot.
            byte[] msg = new byte[] { DORBELIA_STX, 0x07, DORBELIA_BROADCAST, CMD_READDATA, sensor, samplerate, 0x00 };
            // The checksum slot is still zero while the sum is taken, so the checksum is the low
            // byte of the first six bytes. For sensor 0x04 and rate 0x04 the sum is 367 (0x16F),
            // so the checksum is 0x6F.
            msg[msg.Length - 1] = (byte)(msg.Sum(x => x) & 0xff);

            // The frame is sent up to three times, waiting 1.5 s before the second try and 2 s
            // before the third. It returns 0 once a try succeeds, or -1 when all three fail.
            if (!SendData(msg))
            {
                Thread.Sleep(1500);
                if (!SendData(msg))
                {
                    Thread.Sleep(2000);
                    if (!SendData(msg)) return -1;
                }
            }
            return 0;
        }
    }
}
