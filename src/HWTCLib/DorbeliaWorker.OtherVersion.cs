/*
 * Reads measurement frames from a serial device, decodes them byte by byte, scales each value and
 * publishes the latest set of four values both as an event and as a row in a CSV file that is
 * replaced every 24 hours. A caller sets ComPort and optionally calls SetPath, runs DoWork on its
 * own thread and later calls RequestStop. DoWork opens the file and the port, then loops on Read
 * and passes each chunk to Parse, whose state machine keeps a partial frame between reads. A frame
 * with a valid checksum updates one stored value, and UpdateListeners then raises OnUpdateHWTCData
 * and appends a CSV row under _fileLock, which the rotation timer also takes. Command_ReadData
 * writes request frames on the same port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using LoggerLib;

namespace HWTCLib
{
    public class DorbeliaWorker : IDisposable
    {
        /// <summary>
        /// Each Read asks for at most this many bytes. A frame can span two reads because the
        /// decoder keeps its state between calls.
        /// </summary>
        public const int RxBufferSize = 100;

        /// <summary>
        /// Data ids are distinct bits (1, 2, 4, 16). A received frame's id byte must equal exactly
        /// one of them, while Command_ReadData sends the caller's sensor byte unchanged.
        /// </summary>
        public const byte DATAID_PDIFF = 1;
        public const byte DATAID_PRESSURE = 2;
        public const byte DATAID_TEMP = 4;
        public const byte DATAID_FLOW = 16;

        /// <summary>
        /// Codes for the samplerate byte of Command_ReadData. OFF is 0, and the codes rise as the
        /// interval gets shorter.
        /// </summary>
        public const byte SAMPLETIME_OFF = 0;
        public const byte SAMPLETIME_10s = 1;
        public const byte SAMPLETIME_5s = 2;
        public const byte SAMPLETIME_2s = 3;
        public const byte SAMPLETIME_1s = 4;
        public const byte SAMPLETIME_500ms = 5;
        public const byte SAMPLETIME_200ms = 6;

        public string ComPort = "";
        public byte[] RxBuffer = new byte[RxBufferSize];

        /// <summary>
        /// 24 h in milliseconds (86,400,000), the delay before FileInit opens the next CSV file.
        /// </summary>
        const long TIME_INTERVAL_IN_MILLISECONDS = 24 * 60 * 60 * 1000;
        const long TIME_COMMANDTIMEOUT_IN_MILLISECONDS = 5 * 1000;

        private SerialPort _serialDevice = null;
        /// <summary>
        /// Null when the CSV file could not be opened, in which case no rows are written.
        /// </summary>
        private StreamWriter _FileWriter = null;
        private Timer _timer = null;
        private readonly object _fileLock = new object();
        private string _path = "";

        /// <summary>
        /// Frames in both directions start with 'r' (0x72), and this byte is also the first term of
        /// every checksum sum.
        /// </summary>
        private const byte DORBELIA_STX = (byte)'r';
        /// <summary>
        /// Length byte a received frame must carry, equal to the eight bytes the decoder consumes
        /// from start byte to checksum.
        /// </summary>
        private const byte DORBELIA_MEASUREMENT_LEN = 8;
        /// <summary>
        /// Teletype byte a received frame must carry. Frames with any other teletype are dropped.
        /// </summary>
        private const byte DORBELIA_MEASUREMENT_TT = 0x80;
        private const byte DORBELIA_BROADCAST = 0xEE;
        private const byte CMD_READDATA = 0;
        private const byte CMD_SET_RUNTIME = 1;
        private const byte CMD_GET_RUNTIME = 2;
        private const byte CMD_GET_STATUS = 3;

        /// <summary>
        /// Each raw 16-bit reading becomes raw * scale / 16384. For example, a temperature raw
        /// value of 4660 gives 4660 * 130 / 16384 ≈ 36.98.
        /// </summary>
        private const int DORBELIA_PSCALE = 16;
        private const int DORBELIA_DIFFSCALE = 2;
        private const int DORBELIA_TSCALE = 130;
        private const int DORBELIA_FSCALE = 40;
        private const int DORBELIA_DIVIDER = 16384;

        private Timer _CommandTimer = null;
        private bool _bCommandTimerArmed = false;

        public delegate void HWTCDataUpdateHandler(object sender, HWTCDataEventArgs e);
        public event HWTCDataUpdateHandler OnUpdateHWTCData;

		/// <summary>
		/// A timer thread increments this once per second after DoWork starts, and UpdateListeners
		/// copies it into every HWTCData.
		/// </summary>
		public uint seconds = 0;
		public Timer secondsSimulator = null;

        private string _currentFilename = "";

        public string CurrentFileName { get { return _currentFilename; } private set { _currentFilename = value; } }

		
		/// <summary>
		/// Call this before DoWork. FileInit reads _path only when it builds a name, so a later
		/// call affects only the next daily file.
		/// </summary>
		public void SetPath(string path)
		{
			_path = path;
		}

		public void secondsSimulator_Elapsed(Object stateInfo)
		{
			seconds++;
		}

        public void DoWork()
        {
			Log(TraceLevel.Info, "Serial Port = {0}", ComPort);
            FileInit();
            SerialInit();

			// Counts seconds since the worker started, one count for each instance.
			secondsSimulator = new System.Threading.Timer(new TimerCallback(secondsSimulator_Elapsed), this, 0, 1000);

            // The flag is checked once per pass, so a stop takes effect after the current Read
            // returns, which is within ReadTimeout (200 ms) when no data arrives.
            while (!_shouldStop)
            {
                if (_serialDevice.IsOpen)
                {
                    // A TimeoutException only means no data arrived within 200 ms. It is ignored
                    // so the loop can check the stop flag again.
                    try
                    {
                        // Parse decodes only the first len bytes. Clearing keeps bytes from an
                        // earlier read out of the logged buffer.
                        Array.Clear(RxBuffer, 0, RxBufferSize);
                        // Read returns as soon as any bytes are available, so one frame may arrive
                        // over several passes.
                        int len = _serialDevice.Read(RxBuffer, 0, RxBufferSize);
                        if (len > 0)
                            Parse(RxBuffer, len);
                    }
                    catch (TimeoutException)
                    { }
                    catch (Exception e)
                    {
                        Log(TraceLevel.Info, e.ToString());
                    }
                }
            }

            // Only the port and the seconds timer are released here. The CSV writer and the
            // rotation timer stay alive until Dispose.
            if(_serialDevice.IsOpen)
            {
                _serialDevice.Close();
            }
            secondsSimulator.Dispose();

            Log(TraceLevel.Info, "worker thread: terminated gracefully.");
        }

        // volatile is used as hint to the compiler that this data
        // member will be accessed by multiple threads.
        private volatile bool _shouldStop;

        /// <summary>
        /// Can be called from any thread. Because the flag is volatile, DoWork sees the write on
        /// its next pass.
        /// </summary>
        public void RequestStop()
        {
            _shouldStop = true;
        }

        /// <summary>
        /// The first call comes from DoWork without the lock. Later calls come from FileCallback,
        /// which holds _fileLock.
        /// </summary>
        private void FileInit()
        {
            string path = "";
            // "HH" is the 24-hour hour, so names from morning and evening differ and sort in order.
            string datestr = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss");

            // With no path set, the file goes to the working directory. Otherwise the path and
            // name are joined with a backslash, so "logs" gives
            // logs\hwtc_log_dorbelia_<stamp>.csv.
            if (_path.Length > 0)
            {
                path = _path + @"\" + "hwtc_log_dorbelia_" + datestr + ".csv";
            }
            else
            {
                path = "hwtc_log_dorbelia_" + datestr + ".csv";
            }


            // The previous file is closed before the next one opens, which writes out its buffered
            // rows.
            if (_FileWriter != null)
            {
                _FileWriter.Close();
            }

            
            try
            {
                // StreamWriter creates the file, or overwrites a file with the same name. Names go
                // down to the second, so a clash needs two opens within one second.
                _FileWriter = new StreamWriter(path);
                CurrentFileName = path;
                Log(TraceLevel.Info, "File : " + path + " created. ");
            }
            catch (Exception e)
            {
                _FileWriter = null;
                Log(TraceLevel.Info, "Could not create " + path + ". (" + e.ToString() +")");
            }

			// The timer fires once (period Infinite), so every FileInit arms it again for another
			// 24 h. The chain continues even when opening the file failed.
			if (_timer == null)
			{
				_timer = new System.Threading.Timer(new TimerCallback(FileCallback), null, TIME_INTERVAL_IN_MILLISECONDS, Timeout.Infinite);
			}
			else
			{
				_timer.Change(TIME_INTERVAL_IN_MILLISECONDS, Timeout.Infinite);
			}
        }

        /// <summary>
        /// Runs on a thread-pool timer thread, once every 24 h.
        /// </summary>
        private void FileCallback(Object state)
		{
			lock (_fileLock) FileInit();
		}

        /// <summary>
        /// Any failure, including having no open writer, is logged instead of thrown.
        /// </summary>
        public void FileFlush()
        {
            try
            {
                _FileWriter.Flush();
            }
            catch (Exception)
            {
                Log(TraceLevel.Error, "Could flush {0}", CurrentFileName);
            }
                
        }

		/// <summary>
		/// On any failure the error is logged and the port stays closed, and DoWork's loop then
		/// reads nothing from it.
		/// </summary>
		private void SerialInit()
		{
            try
            {
                _serialDevice = new System.IO.Ports.SerialPort();
                _serialDevice.PortName = ComPort;
                _serialDevice.BaudRate = 9600;
                _serialDevice.DataBits = 8;
                _serialDevice.Parity = Parity.None;
                _serialDevice.StopBits = StopBits.One;
                _serialDevice.Handshake = Handshake.None;
                _serialDevice.NewLine = "\r\n";
                // Bounds how long each Read in DoWork blocks when no bytes arrive.
                _serialDevice.ReadTimeout = 200;
                _serialDevice.WriteTimeout = 200;
                _serialDevice.Open();
            }
            catch(System.IO.IOException)
            {
                Log(TraceLevel.Error, "Could not open serial device.");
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

        /// <summary>
        /// One state per frame byte in wire order: start byte, length, station id, teletype, data
        /// id, high data byte, low data byte, checksum.
        /// </summary>
        private enum MFS
        {
            MFS_RESET = 0,
            MFS_LEN = 1,
            MFS_SID = 2,
            MFS_TELETYPE = 3,
            MFS_DATA_ID = 4,
            MFS_DATA0 = 5,
            MFS_DATA1 = 6,
            MFS_CSUM = 7,
        }

        /// <summary>
        /// Holds the latest scaled value of each quantity. ToString gives the CSV fields in the
        /// order temperature, flow, diff, pressure.
        /// </summary>
        public struct dorbeliadata_t
        {
            public double hwtc_dorbelia_temperature;
            public double hwtc_dorbelia_flow;
            public double hwtc_dorbelia_diff;
            public double hwtc_dorbelia_pressure;

            public override string ToString()
            {
                return string.Format("{0},{1},{2},{3}", hwtc_dorbelia_temperature, hwtc_dorbelia_flow, hwtc_dorbelia_diff, hwtc_dorbelia_pressure);
            }
        }

        /// <summary>
        /// csum keeps the whole int sum, and only its low byte is compared with the received
        /// checksum.
        /// </summary>
        struct dorbelia_pkt_t
        {
            public int len;
            public int sid;
            public int teletype;
            public int data_id;
            public Int16 data;
            public int csum;
        };

        /// <summary>
        /// Each frame updates one field. The others keep their last values, so every row and event
        /// carries the latest value of all four.
        /// </summary>
        dorbeliadata_t dorbeliadata;
        dorbelia_pkt_t hwtc_dorbelia_pkt;
        /// <summary>
        /// Kept across decoder calls, which lets a frame split between reads still be assembled.
        /// </summary>
        MFS hwtc_Grunfos_state = MFS.MFS_RESET;


        /// <summary>
        /// Zeros all four values and returns the decoder to waiting for a start byte.
        /// </summary>
        private void hwtc_Grunfos_Init()
        {
            dorbeliadata.hwtc_dorbelia_temperature = 0.0;
            dorbeliadata.hwtc_dorbelia_flow = 0.0;
            dorbeliadata.hwtc_dorbelia_pressure = 0.0;
            dorbeliadata.hwtc_dorbelia_diff = 0.0;
            hwtc_Grunfos_state = MFS.MFS_RESET;
        }

        /// <summary>
        /// Picks the scale by data id and stores raw * scale / 16384 in the matching field. For
        /// example, a pressure raw value of 1024 gives 1024 * 16 / 16384 = 1.0, and a flow raw
        /// value of 4096 gives 10.0. An unknown id is logged, returns false and changes no field.
        /// </summary>
        private bool hwtc_Grunfos_processData(dorbelia_pkt_t ppkt)
        {
            switch ((int)ppkt.data_id)
            {
                case DATAID_PDIFF:
                    dorbeliadata.hwtc_dorbelia_diff = ((double)ppkt.data * (double)DORBELIA_DIFFSCALE) / (double)DORBELIA_DIVIDER;
                break;

                case DATAID_PRESSURE:
                    dorbeliadata.hwtc_dorbelia_pressure = ((double)ppkt.data * (double)DORBELIA_PSCALE) / (double)DORBELIA_DIVIDER;
                break;

                case DATAID_TEMP:
                    dorbeliadata.hwtc_dorbelia_temperature = ((double)ppkt.data * (double)DORBELIA_TSCALE) / (double)DORBELIA_DIVIDER;
                break;

                case DATAID_FLOW:
                    dorbeliadata.hwtc_dorbelia_flow = ((double)ppkt.data * (double)DORBELIA_FSCALE) / (double)DORBELIA_DIVIDER;
                break;

                default:
                    Log(TraceLevel.Error, "grunfos unsupported data id");
                    return false;
            }

            return true;
        }


        /// <summary>
        /// Consumes one byte per call, and each state stores its byte, adds it to the sum and moves
        /// on, so a frame takes eight calls. For 'r', 8, 1, 0x80, 4, 0x12, 0x34 the sum is
        /// 114+8+1+128+4+18+52 = 325, and its low byte 0x45 must be the eighth byte.
        /// </summary>
        private void hwtc_Grunfos_decoder(byte c)
        {
            switch (hwtc_Grunfos_state)
            { 
                case MFS.MFS_RESET:
                    // Any other byte is skipped here, which realigns the decoder after noise or a
                    // dropped frame.
                    if (DORBELIA_STX == c)
                    {
                        hwtc_Grunfos_state = MFS.MFS_LEN;
                        hwtc_dorbelia_pkt.csum = DORBELIA_STX;
                    }
                break;


                case MFS.MFS_LEN:
                    hwtc_dorbelia_pkt.len = c;
                    // A wrong length drops the frame, and the next byte is then tested as a
                    // possible start byte.
                    if(DORBELIA_MEASUREMENT_LEN != c)
                    {
                        Log(TraceLevel.Error, "Unsupported dorbelias packet!");
                        hwtc_Grunfos_state = MFS.MFS_RESET;
                    }
                    else
                    {
                        hwtc_Grunfos_state = MFS.MFS_SID;
                    }
                    hwtc_dorbelia_pkt.csum += c;
                break;


                case MFS.MFS_SID:
                    hwtc_dorbelia_pkt.sid = c;

                    hwtc_Grunfos_state = MFS.MFS_TELETYPE;
                    hwtc_dorbelia_pkt.csum += c;
                break;


                case MFS.MFS_TELETYPE:
                    hwtc_dorbelia_pkt.teletype = c;
                    if(DORBELIA_MEASUREMENT_TT != c)
                    {
                        Log(TraceLevel.Error, "Unsupported dorbelias packet!");
                        hwtc_Grunfos_state = MFS.MFS_RESET;
                    }
                    else
                        hwtc_Grunfos_state = MFS.MFS_DATA_ID;

                    hwtc_dorbelia_pkt.csum += c;
                break;


                case MFS.MFS_DATA_ID:
                    hwtc_dorbelia_pkt.data_id = c;
                    hwtc_Grunfos_state = MFS.MFS_DATA0;
                    hwtc_dorbelia_pkt.csum += c;
                break;

                case MFS.MFS_DATA0:
                    // The first data byte is the high byte, so 0x12 followed by 0x34 gives 0x1234
                    // = 4660.
                    hwtc_dorbelia_pkt.data = (Int16)(c << 8);
                    hwtc_Grunfos_state = MFS.MFS_DATA1;
                    hwtc_dorbelia_pkt.csum += c;
                break;

                case MFS.MFS_DATA1:
                    // Adds the low byte. The mask keeps it within 0..255.
                    hwtc_dorbelia_pkt.data += (Int16)(c & 0xFF);
                    hwtc_Grunfos_state = MFS.MFS_CSUM;
                    hwtc_dorbelia_pkt.csum += c;
                break;


                case MFS.MFS_CSUM:
                    // A checksum mismatch is logged and the packet is dropped.
                    if((byte)hwtc_dorbelia_pkt.csum != c)
                    {
                        Log(TraceLevel.Error, "dorbelia packet invalid csum ( expected {0}, got {1})", hwtc_dorbelia_pkt.csum, (int)c);
                    }
                    else
                    {
                        // Only a frame with a matching checksum changes stored values and notifies
                        // listeners.
                        hwtc_Grunfos_processData(hwtc_dorbelia_pkt);
                        UpdateListeners();
                    }
                    // Both outcomes return the decoder to waiting for a start byte.
                    hwtc_Grunfos_state = MFS.MFS_RESET;
                break;
            }
        }

        /// <summary>
        /// Maps the four stored values onto HWTCData and raises the event synchronously on the
        /// reader thread, so the next Read waits until every handler returns.
        /// </summary>
        private void UpdateListeners()
        { 
            var hwData = new HWTCData
            {
                hwtc_flow_TappingwaterFlow = dorbeliadata.hwtc_dorbelia_flow,
                hwtc_temperature_TappingwaterTemp = dorbeliadata.hwtc_dorbelia_temperature,
                hwtc_control_ffw_DistrictHeatingPressureDifferential = dorbeliadata.hwtc_dorbelia_diff,
                hwtc_pressure_Value = dorbeliadata.hwtc_dorbelia_pressure
            };

            hwData.htwc_seconds = seconds;

            if (OnUpdateHWTCData != null)
            {
                var e = new HWTCDataEventArgs(hwData);
                OnUpdateHWTCData(this, e);
            }
            // Runs on the reader thread while FileInit can swap the writer from the timer thread,
            // so both hold the lock; with no writer the line is not written.
            lock (_fileLock)
                if (_FileWriter != null) _FileWriter.WriteLine(DateTime.Now.ToString() + "," + dorbeliadata.ToString());
        }

        /// <summary>
        /// Feeds the received bytes to the decoder in order, then logs the chunk as hex. For
        /// example, bytes 114 and 8 are logged as "0x72,0x8".
        /// </summary>
        void Parse(byte[] data, int len)
        {
            int loop = 0;
            for (loop = 0; loop < len; loop++)
            {
                hwtc_Grunfos_decoder(data[loop]);
            }
            Log(TraceLevel.Info, string.Join(",", data.Select(x => String.Format("0x{0:X}", x)).Take(len)));
        }

        // Return false if failure when sending data to dorbelia
        public bool SendData(byte[] data)
        {
            // Any exception, including one from a closed port or a port that was never created,
            // gives false.
            try
            {
                _serialDevice.Write(data, 0, data.Length);
                // At 9600 baud with 10 bits per byte, one byte takes about 1.04 ms, so the pause
                // is close to the time the bytes need on the wire.
                System.Threading.Thread.Sleep(data.Length);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds a 7-byte broadcast request with the length in byte 1 and a sum-of-bytes checksum
        /// last, then tries sending up to three times; it returns 0 once a send succeeds, or -1
        /// when every send fails.
        /// </summary>
        public int Command_ReadData(byte sensor, byte samplerate)
        {
            byte[] txbuf = new byte[]{
	            DORBELIA_STX   ,           //STK  
	            0              ,                //LEN  
	            DORBELIA_BROADCAST,         //SID  
	            CMD_READDATA        ,           //TeleType  
	            sensor       ,
	            samplerate,
	            0            };
            // The length byte holds the whole request length, which is 7.
            txbuf[1] = (byte)txbuf.Length;
            // The checksum slot is still 0 while the bytes are summed, so it adds nothing. For
            // example, sensor 4 and samplerate 4 give 114+7+238+0+4+4 = 367, whose low byte is
            // 0x6F.
            txbuf[txbuf.Length - 1] = (byte)(txbuf.Sum(x => x) & 0xFF);
            // Send the data
            if (SendData(txbuf) == false)
            {
                // The retries wait 1.5 s and then 2 s, so the calling thread can be blocked for
                // 3.5 s plus the write time.
                System.Threading.Thread.Sleep(1500);
                if (SendData(txbuf) == false)
                {
                    System.Threading.Thread.Sleep(2000);
                    if (SendData(txbuf) == false) return -1;
                }
            }

            // All done - Success
            return (0x0);
        }


        //Logging code
        LoggerLib.OnLogging myLog;
        //Implemented an event in the same manner so that library users can call this events and listen its events

        public event LoggerLib.OnLogging Logging
        {
            // Once any handler is attached, Log sends messages only to the handlers and no longer
            // to Trace.
            add { myLog += value; }
            remove { myLog -= value; }
        }

        /// <summary>
        /// The message is treated as a format string only when arguments are given, so a message
        /// with braces and no arguments, such as exception text, is kept as it is.
        /// </summary>
        void Log(TraceLevel Level, object messageObj, params object[] args)
        {

            string fmt = messageObj.ToString();
            string message = args.Length > 0 ? string.Format(fmt, args) : fmt;

            if (this.myLog != null)
                this.myLog(Level, message);
            else
                System.Diagnostics.Trace.WriteLine(message);
        }

        #region IDisposable overrides
        private bool IsDisposed { get; set; }

        /// <summary>
        /// Passes false, so no managed field is touched from the finalizer thread.
        /// </summary>
        ~DorbeliaWorker()
        {
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The rotation timer is disposed before the writer, so no later daily callback opens
        /// another file. Stopping DoWork is separate and is done through RequestStop.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                if (!IsDisposed)
                {
                    if (disposing)
                    {
                        // Release disposable objects used by this instance here.

                        if (_timer != null)
                        {
                            _timer.Dispose();
                            _timer = null;
                        }

                        if (_FileWriter != null)
                        {
                            _FileWriter.Dispose();
                            _FileWriter = null;
                        }

                        if (_serialDevice != null)
                        {
                            _serialDevice.Close();
                            _serialDevice.Dispose();
                            _serialDevice = null;
                        }
                    }

                    // Release unmanaged resources here. Don't access reference type fields.
                }
            }
            finally
            {
                // Set in finally, so a throw during cleanup still marks the object disposed and
                // later calls do nothing.
                IsDisposed = true;
            }
        }
        #endregion Dispose
    }
}
