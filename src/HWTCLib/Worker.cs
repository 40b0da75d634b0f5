using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.IO;

using System.Diagnostics;
using LoggerLib;
using System.Threading;

namespace HWTCLib
{
    /// <summary>
    /// Owns the serial link to the controller. It reads lines on the thread that runs DoWork,
    /// writes data lines to a CSV file that is replaced every 24 hours, raises parsed events and
    /// sends 10-byte command frames.
    /// </summary>
    public class Worker : IDisposable
    {
		/// <summary>
		/// Command type codes go in byte 4 of every frame. The values must match what the
		/// controller expects. 16 is not used here.
		/// </summary>
		public const int COMMAND_SETPOINT = 9;
		public const int COMMAND_LEGIONELLA = 10;
		public const int COMMAND_PRESSURE = 11;
		public const int COMMAND_WARMUPBOOST = 12;
		public const int COMMAND_STORE = 13;
		public const int COMMAND_GETPARAM = 14;
		public const int COMMAND_CLEARCOUNTERS = 15;
		public const int COMMAND_SANBOXRESTART = 17;
		public const int COMMAND_SANDBOXSETPARAM0 = 18;
		public const int COMMAND_SANDBOXSETPARAM1 = 19;
		public const int COMMAND_SANDBOXSETPARAM2 = 20;
		public const int COMMAND_DHRETURNLIMIT = 21;
		public const int COMMAND_HESUPPLY = 22;
		public const int COMMAND_SETPUMPTIMEOUT = 23;
		public const int COMMAND_SETHEPROTECTIONMODE = 24;
		public const int COMMAND_SETSANBOXPARAM3 = 25;
		public const int COMMAND_SETSANBOXPARAM4 = 26;
		public const int COMMAND_SETSANBOXPARAM5 = 27;
		public const int COMMAND_SETSANBOXPARAM6 = 28;
		public const int COMMAND_SETSANBOXPARAM7 = 29;
		public const int COMMAND_SETSANBOXPARAM8 = 30;
		public const int COMMAND_SETOUTSIDETEMP = 31;
		public const int COMMAND_SETDHWEXCHANGERECOHEAT_TIME = 32;
		public const int COMMAND_SETDHWEXCHANGERECOHEAT_TEMPERATURE = 33;
		public const int COMMAND_SETDHWEXCHANGERANTILEGIONELLA = 34;
		public const int COMMAND_SETHEATERCURVE_K = 35;
		public const int COMMAND_SETHEATERCURVE_OFFSET = 36;
		public const int COMMAND_SETINDOORTEMP = 37;
		public const int COMMAND_SETCENTRALHEATINGCONTROL = 38;
		public const int COMMAND_SETPREPAYSHUTOFF = 39;
		public const int COMMAND_SETPUMPPROTECTION = 40;

        /// <summary>
        /// Raised on the reading thread, so handlers run on that thread and block further reads
        /// until they return.
        /// </summary>
        public delegate void HWTCDataUpdateHandler (object sender, HWTCDataEventArgs e );
        private HWTCDataUpdateHandler HWTCDataUpdate;

        /// <summary>
        /// The add and remove accessors swap the delegate with a compare-exchange loop, so
        /// subscribing from another thread while events fire never loses a handler. If another
        /// thread changes the field between the read and the exchange, the loop retries with the
        /// newer value.
        /// </summary>
        public event HWTCDataUpdateHandler OnUpdateHWTCData
        {
            add
            {
                // Snapshot taken before the loop; each failed exchange hands back the current
                // value for the next try.
                HWTCDataUpdateHandler handler = HWTCDataUpdate;
                HWTCDataUpdateHandler incoming;
                do
                {
                    incoming = handler;
                    HWTCDataUpdateHandler comparand = (HWTCDataUpdateHandler)System.Delegate.Combine(incoming, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref HWTCDataUpdate, comparand, incoming);
                } while ((object)handler != (object)incoming);
            }
            remove
            {
                HWTCDataUpdateHandler handler = HWTCDataUpdate;
                HWTCDataUpdateHandler incoming;
                do
                {
                    incoming = handler;
                    HWTCDataUpdateHandler comparand = (HWTCDataUpdateHandler)System.Delegate.Remove(incoming, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref HWTCDataUpdate, comparand, incoming);
                } while ((object)handler != (object)incoming);
            }

            
        }

        public delegate void HWTCStatUpdateHandler (object sender, HWTCStatEventArgs e );
        private HWTCStatUpdateHandler HWTCStatUpdate;

        public event HWTCStatUpdateHandler OnUpdateHWTCStat
        {
            add
            {
                HWTCStatUpdateHandler handler = HWTCStatUpdate;
                HWTCStatUpdateHandler incoming;
                do
                {
                    incoming = handler;
                    HWTCStatUpdateHandler comparand = (HWTCStatUpdateHandler)System.Delegate.Combine(incoming, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref HWTCStatUpdate, comparand, incoming);
                } while ((object)handler != (object)incoming);
            }
            remove
            {
                HWTCStatUpdateHandler handler = HWTCStatUpdate;
                HWTCStatUpdateHandler incoming;
                do
                {
                    incoming = handler;
                    HWTCStatUpdateHandler comparand = (HWTCStatUpdateHandler)System.Delegate.Remove(incoming, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref HWTCStatUpdate, comparand, incoming);
                } while ((object)handler != (object)incoming);
            }
        }

        public delegate void HWTCParamUpdateHandler (object sender, HWTCParamEventArgs e );

        private HWTCParamUpdateHandler HWTCParamUpdate;

        public event HWTCParamUpdateHandler OnUpdateHWTCParam
        {
            add
            {
                HWTCParamUpdateHandler handler = HWTCParamUpdate;
                HWTCParamUpdateHandler incoming;
                do
                {
                    incoming = handler;
                    HWTCParamUpdateHandler comparand = (HWTCParamUpdateHandler)System.Delegate.Combine(incoming, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref HWTCParamUpdate, comparand, incoming);
                } while ((object)handler != (object)incoming);
            }
            remove
            {
                HWTCParamUpdateHandler handler = HWTCParamUpdate;
                HWTCParamUpdateHandler incoming;
                do
                {
                    incoming = handler;
                    HWTCParamUpdateHandler comparand = (HWTCParamUpdateHandler)System.Delegate.Remove(incoming, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref HWTCParamUpdate, comparand, incoming);
                } while ((object)handler != (object)incoming);
            }

        }

        public delegate void HWTCSandUpdateHandler (object sender, HWTCSandEventArgs e );

        private HWTCSandUpdateHandler HWTCSandUpdate;


        public event HWTCSandUpdateHandler OnUpdateHWTCSand
        {
            add
            {
                HWTCSandUpdateHandler handler = HWTCSandUpdate;
                HWTCSandUpdateHandler incoming;
                do
                {
                    incoming = handler;
                    HWTCSandUpdateHandler comparand = (HWTCSandUpdateHandler)System.Delegate.Combine(incoming, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref HWTCSandUpdate, comparand, incoming);
                } while ((object)handler != (object)incoming);

            }
            remove
            {
                HWTCSandUpdateHandler handler = HWTCSandUpdate;
                HWTCSandUpdateHandler incoming;
                do
                {
                    incoming = handler;
                    HWTCSandUpdateHandler comparand = (HWTCSandUpdateHandler)System.Delegate.Remove(incoming, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref HWTCSandUpdate, comparand, incoming);
                } while ((object)handler != (object)incoming);
            }

        }

        public delegate void HWTCRigUpdateHandler (object sender, HWTCRigEventArgs e );

        private HWTCRigUpdateHandler HWTCRigUpdate;


        public event HWTCRigUpdateHandler OnUpdateHWTCRig
        {
            add
            {
                HWTCRigUpdateHandler handler = HWTCRigUpdate;
                HWTCRigUpdateHandler incoming;
                do
                {
                    incoming = handler;
                    HWTCRigUpdateHandler comparand = (HWTCRigUpdateHandler)System.Delegate.Combine(incoming, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref HWTCRigUpdate, comparand, incoming);
                } while ((object)handler != (object)incoming);
            }
            remove
            {
                HWTCRigUpdateHandler handler = HWTCRigUpdate;
                HWTCRigUpdateHandler incoming;
                do
                {
                    incoming = handler;
                    HWTCRigUpdateHandler comparand = (HWTCRigUpdateHandler)System.Delegate.Remove(incoming, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref HWTCRigUpdate, comparand, incoming);
                } while ((object)handler != (object)incoming);
            }

        }

        /// <summary>
        /// Raised from the reading thread at most once per 10 read attempts, and also on port
        /// errors.
        /// </summary>
        public event ConnectionQualityEventHandler OnConnectionqualityChanged;

        /// <summary>
        /// Receives the extracted display text. When it is null, display lines are only logged.
        /// </summary>
        public System.Action<string> HWTCLCDHandler = null;

        public string ComPort = "";

        private System.IO.Ports.SerialPort _serialDevice = null;
        private HWTCDataExtract _hwtcDataExtractor = new HWTCDataExtract();
        private HWTCStatExtract _hwtcStatExtractor = new HWTCStatExtract();
        private HWTCParamExtract _hwtcParamExtractor = new HWTCParamExtract();
        private HWTCSandExtract _hwtcSandExtractor = new HWTCSandExtract();
        private HWTCLCDExtract _hwtcLCDExtractor = new HWTCLCDExtract();
        private HWTCRigExtract _hwtcRigExtractor = new HWTCRigExtract();
        private HWTCSyncExtract _hwtcSyncExtractor = new HWTCSyncExtract();

        private StreamWriter _FileWriter = null;
        private readonly object _fileLock = new object();

        private System.Threading.Timer _timer = null ;
        private string _path = "";

        /// <summary>
        /// 24 hours, 24 * 60 * 60 * 1000 ms. A new log file starts that long after the previous
        /// one, not at midnight.
        /// </summary>
        private const long TIME_INTERVAL_IN_MILLISECONDS = 86400000;

        /// <summary>
        /// If no parameter or sandbox reply arrives within 5 s of CommandCallback_getParam,
        /// listeners get an empty parameter event instead.
        /// </summary>
        private const long TIME_COMMANDTIMEOUT_IN_MILLISECONDS = 5000;
        private System.Threading.Timer _CommandTimer = null;
        /// <summary>
        /// Set by CommandTimerInit, and cleared either by a matching reply in Parse or by the timer
        /// callback. Whichever comes first wins, so listeners get a single result: both test and
        /// clear it under _commandLock.
        /// </summary>
        private bool _bCommandTimerArmed = false;
        private readonly object _commandLock = new object();

        private string _currentFilename = "";
        public string CurrentFileName
        {
            get
            {
                return _currentFilename;
            }
            private set
            {
                _currentFilename = value;
            }
        }

        public void SetPath(string path)
		{
			_path = path;
		}

		/// <summary>
		/// Thread Procedure
		/// </summary>
		/// <remarks>
		/// This is the procedure that does the 'work' of the thread.
		/// The function will run until it finishes or our 'StopRequested' 
		/// property is set.
		/// </remarks>
        public void DoWork()
        {
            Log(TraceLevel.Info, "Serial Port = {0}", ComPort);

            // The log file is opened before reading starts, so Parse has a writer for the first
            // data lines.
            FileInit();
            // If opening fails, the error is only logged. The first pass then finds the port
            // closed, reports ConnectionError and stops.
            SerialInit();

            // Per-window counters. They are cleared together after every 10 attempts.
            int noData = 0; //2013-07-09: added
            int corruptData = 0;
            int wrongData = 0;
            int validData = 0;
            int totalData = 0;

            while (!_shouldStop)
            {
                if (_serialDevice.IsOpen) {
                    try
                    {
                        // Returns only when a full "\r\n"-terminated line arrives. Otherwise it
                        // throws TimeoutException after ReadTimeout.
                        string message = _serialDevice.ReadLine();

                        noData = 0; //2013-07-09: added

                        // Parse HWTC data
                        switch (Parse(message))
                        {
                            //Since CorruptMessage seems to be cased by the sudden spikes, I'll count them to generate WARNING and ERRORS
                            case ParseResult.CorruptMessage:
                                corruptData++;
                                break;

                            //Since Unknown behavior seems to be cased by the sudden spikes, I'll count them to generate WARNING and ERRORS
                            case ParseResult.UnknownMessage:
                                wrongData++;
                                break;

                            case ParseResult.Success:
                                validData++;
                                break;
                            default:
                                break;
                        }
                    }
                    catch (System.TimeoutException)
                    {
                        //no data coming from HWTC. may be the serial port is connected to somewhere else
                        if (_serialDevice.BytesToRead > 500)
                        {
                            //something is writing to the port, but not HWTC; clear the buffer
                            wrongData++;
                            _serialDevice.ReadExisting();
                        }
                        else
                        {
                            //nothing is writing to the port
                            noData++;
                        }
                    }
                    catch (IOException e)
                    {
                        Log(TraceLevel.Info, e.ToString());
                        // An IOException ends the worker. Quality is reported as ConnectionError
                        // first so listeners learn why reading stopped.
                        if (OnConnectionqualityChanged != null) OnConnectionqualityChanged(this, new ConnectionQualityEventArgs(ConnectionQualityEventArgs.Quality.ConnectionError));
                        RequestStop();
                    }
                    catch (Exception e)
                    {
                        Log(TraceLevel.Info, e.ToString());
                    }

                    // Every attempt counts toward the window, whether it succeeded, timed out or
                    // threw.
                    totalData++;
                    if (totalData >= 10) //10 seconds
                    {
                        // Checks run in priority order and only the first match raises an event.
                        // Example: 10 timeouts give NoData even though they also meet the Bad
                        // test. 6 good lines and 4 unknown lines match nothing, so no event is
                        // raised and listeners keep the last quality.
                        if (noData >= 10) //10 seconds
                        {
                            if (OnConnectionqualityChanged != null) OnConnectionqualityChanged(this, new ConnectionQualityEventArgs(ConnectionQualityEventArgs.Quality.NoData));
                        }
                        else if (corruptData >= 5 || noData >= 5)
                        {
                            if (OnConnectionqualityChanged != null) OnConnectionqualityChanged(this, new ConnectionQualityEventArgs(ConnectionQualityEventArgs.Quality.Bad));
                        }
                        else if (wrongData >= 8)
                        {
                            if (OnConnectionqualityChanged != null) OnConnectionqualityChanged(this, new ConnectionQualityEventArgs(ConnectionQualityEventArgs.Quality.WrongDevice));
                        }
                        else if (validData >= 7)
                        {
                            if (OnConnectionqualityChanged != null) OnConnectionqualityChanged(this, new ConnectionQualityEventArgs(ConnectionQualityEventArgs.Quality.Good));
                        }

                        //reset
                        totalData = 0;
                        noData = 0;
                        corruptData = 0;
                        wrongData = 0;
                        validData = 0;
                    }


                } //end if (_serialDevice.IsOpen)
                else  // if not open
                {
                    // The port closed underneath the loop, for example a USB adapter was removed,
                    // or it never opened.
                    if (OnConnectionqualityChanged != null) OnConnectionqualityChanged(this, new ConnectionQualityEventArgs(ConnectionQualityEventArgs.Quality.ConnectionError));
                    RequestStop();
                } //else
            } 

           

            // Closes the port on exit. The file writer and the timers are released only in
            // Dispose.
            if (_serialDevice.IsOpen) _serialDevice.Close();

            Log(System.Diagnostics.TraceLevel.Info, "worker thread: terminated gracefully.");
        }

        /// <summary>
        /// Summary of one line for the quality counters. CorruptMessage means a known prefix was
        /// recognised but extraction failed.
        /// </summary>
        private enum ParseResult {
            Success = 0,
            CorruptMessage = 1,
            UnknownMessage = 2,
        }

        /// <summary>
        /// RequestStop
        /// </summary>
        /// <remarks>
        /// Use this method to tell the thread to exit.  This is a 'safe' flag in the object
        /// that the thread will inspect and return gracefully.
        /// </remarks>
        public void RequestStop()
        {
            // Read by the loop through a volatile field. The loop notices it only after the
            // current ReadLine returns, which can take up to 1 s.
            _shouldStop = true;
        }

        /// <summary>
        /// Opens a new timestamped CSV file and re-arms the one-shot 24-hour timer. It is called at
        /// start and again from the timer thread.
        /// </summary>
        private void FileInit() {

            // Create new file
            string filename = "";
            string date = System.DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss");
            // The path is joined with the directory separator, so it should be given without a trailing one.
            if (_path.Length > 0)
            {                                                                                      
                filename = _path + Path.DirectorySeparatorChar + "hwtc_log_" + date + ".csv";  //Wrote File path
            }
            else
            {
                filename = "hwtc_log_" + date + ".csv";
            }

            // close file
            if (_FileWriter != null)
            {
                // The previous file is closed before the new one opens, so buffered lines are
                // written to the old file.
                _FileWriter.Close();
            }

            try
            {
                _FileWriter = new StreamWriter(filename);
                CurrentFileName = filename;
                Log(System.Diagnostics.TraceLevel.Info, "File : " + filename + " created. ");

            }
            catch (Exception e)
            {
                // With no writer, Parse raises the data events but writes no CSV lines.
                _FileWriter = null;
                Log(System.Diagnostics.TraceLevel.Info, "Could not create " + filename + ". (" + e.ToString() + ")");
            }

            if (_timer == null)
            {
                // Period -1 makes it one-shot. Each FileInit re-arms it, giving one file per 24
                // hours.
                _timer = new System.Threading.Timer(FileCallback, null, TIME_INTERVAL_IN_MILLISECONDS, -1);
            }
            else
            {
                _timer.Change(TIME_INTERVAL_IN_MILLISECONDS, -1);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, concurrently with the reading thread, so the writer is
        /// swapped under the lock that Parse writes under.
        /// </summary>
        private void FileCallback(object state)
        {
            lock (_fileLock) FileInit();
        }

        /// <summary>
        /// Lets the host force buffered CSV lines to disk between rollovers.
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
        /// 115200 baud, 8N1 and no handshake must match the controller's settings.
        /// </summary>
        private void SerialInit()
        {
            
            try
            {
                _serialDevice = new SerialPort();
                _serialDevice.PortName = ComPort;
                _serialDevice.BaudRate = 115200;
                _serialDevice.DataBits = 8;
                _serialDevice.Parity = Parity.None;
                _serialDevice.StopBits = StopBits.One;
                _serialDevice.Handshake = Handshake.None;
                // ReadLine splits on this, so the controller's lines must end with CR LF.
                _serialDevice.NewLine = "\r\n";
                // This sets the pace of the quality window in DoWork. Changing it changes the "10
                // seconds" in that loop.
                _serialDevice.ReadTimeout = 1000;
                _serialDevice.WriteTimeout = 1000;
                _serialDevice.Open();
            }
            catch (IOException)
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
        /// Classifies one line and raises the matching event. The sync check runs on its own. Of
        /// the other prefixes only the first matching one is handled, in the order data, status,
        /// parameter, sandbox, rig, display.
        /// </summary>
        private ParseResult Parse(string message)
        {
            // Default when a filter matches but extraction fails.
            ParseResult result = ParseResult.CorruptMessage;

            //2013-07-10 added HWTCSyncExtract() for testing purpose
            if (_hwtcSyncExtractor.Filter(message))
            {
                HWTCSync sync = new HWTCSync();
                if (_hwtcSyncExtractor.Extract(message, sync))
                {
                    result = ParseResult.Success;
                }
            }
            if (_hwtcDataExtractor.Filter(message))
            {
                HWTCData data = new HWTCData();
                if (_hwtcDataExtractor.Extract(message, data))
                {
                    result = ParseResult.Success;
                    if (HWTCDataUpdate != null)
                    {
                        HWTCDataEventArgs e = new HWTCDataEventArgs(data);
                        HWTCDataUpdate(this, e);
                    }
                }
                //in case of failure?
                lock (_fileLock)
                    if (_FileWriter != null) _FileWriter.WriteLine(System.DateTime.Now.ToString() + "," + message);
                return result;
            }
            else if (_hwtcStatExtractor.Filter(message))
            {
                HWTCStat stat = new HWTCStat();
                if (_hwtcStatExtractor.Extract(message, stat))
                {
                    result = ParseResult.Success;
                    if (HWTCStatUpdate != null)
                    {
                        HWTCStatEventArgs e = new HWTCStatEventArgs(stat);
                        HWTCStatUpdate(this, e);

                    }
                }
                //in case of failure?
                return result;
            }
            else if (_hwtcParamExtractor.Filter(message))
            {
                HWTCParam param = new HWTCParam();
                if (_hwtcParamExtractor.Extract(message, param))
                {
                    result = ParseResult.Success;
                    // A parameter reply answers a pending get-param request. The timer is stopped
                    // so it does not also raise an empty event.
                    lock (_commandLock)
                    if (_bCommandTimerArmed)
                    {
                        if (_CommandTimer != null) _CommandTimer.Change(-1, -1);
                        _bCommandTimerArmed = false;
                    }
                    if (HWTCParamUpdate != null)
                    {
                        HWTCParamEventArgs e = new HWTCParamEventArgs(param);
                        HWTCParamUpdate(this, e);

                    }
                    Log(TraceLevel.Info, message);
                }
                //in case of failure?
                return result;
            }
            else if (_hwtcSandExtractor.Filter(message))
            {
                HWTCSand sand = new HWTCSand();
                if (_hwtcSandExtractor.Extract(message, sand))
                {
                    result = ParseResult.Success;
                    // Sandbox replies also count as an answer to the pending request.
                    lock (_commandLock)
                    if (_bCommandTimerArmed)
                    {
                        if (_CommandTimer != null) _CommandTimer.Change(-1, -1);
                        _bCommandTimerArmed = false;
                    }
                    if (HWTCSandUpdate != null)
                    {
                        HWTCSandEventArgs e = new HWTCSandEventArgs(sand);
                        HWTCSandUpdate(this, e);

                    }
                    Log(TraceLevel.Info, message);
                }
                //in case of failure?
                return result;
            }
            else if (_hwtcRigExtractor.Filter(message))
            {
                HWTCRig rig = new HWTCRig();
                if (_hwtcRigExtractor.Extract(message, rig))
                {
                    result = ParseResult.Success;
                    if (HWTCRigUpdate != null)
                    {
                        HWTCRigEventArgs e = new HWTCRigEventArgs(rig);
                        HWTCRigUpdate(this, e);

                    }
                    Log(TraceLevel.Info, message);
                }
               // in case of failure?
                return result;
            }
            else if (_hwtcLCDExtractor.Filter(message))
            {
                string lcd = null;
                if (_hwtcLCDExtractor.Extract(message, out lcd))
                {
                    result = ParseResult.Success;
                    if (HWTCLCDHandler != null)
                    {
                        HWTCLCDHandler(lcd);
                    }
                    else
                    {
                        Log(TraceLevel.Info, message);
                    }
                }
                //in case of failure?
                return result;
            }
            else
            {
                // Log passes a text without arguments on as it is; should logging throw, the line
                // falls back to the console.
                try
                {
                    Log(TraceLevel.Info, message);
                }
                catch
                {
                    System.Console.WriteLine(message);
                }
                return ParseResult.UnknownMessage;
            }
        }

        /// <summary>
        /// retries counts extra attempts after the first. For example, 2 gives up to 3 writes, 1.5
        /// s apart. It blocks the caller while waiting.
        /// </summary>
        public bool SendData(byte[] data, int retries)
        {
            bool sent = SendData(data);

            while (!sent)
            {
                retries--;
                if (retries < 0)
                    break;

                Thread.Sleep(1500);

                sent = SendData(data);
            }

            return sent;
        }

        /// <summary>
        /// Any write failure, such as a closed port or a write timeout, returns false instead of
        /// throwing.
        /// </summary>
        public bool SendData(byte[] data)
        {
            try
            {
                _serialDevice.Write(data, 0, data.Length);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Frame layout: "SYNC", the type byte, 4 value bytes taken as-is from command.Data, then
        /// ';'. Data must hold at least 4 bytes. addNewline appends CR LF, making 12 bytes.
        /// </summary>
        public bool SendCommand(HWTCCommand command, int retries = 0, bool addNewline = false)
        {
            byte[] valueAsByteArray = command.Data;
            int length = 10;
            if (addNewline)
                length += 2;
            byte[] data = new byte[length];
            data[0] = (byte)'S';
            data[1] = (byte)'Y';
            data[2] = (byte)'N';
            data[3] = (byte)'C';
            data[4] = (byte)command.CommandType;//param = setpoint = 9
            data[5] = valueAsByteArray[0];
            data[6] = valueAsByteArray[1];
            data[7] = valueAsByteArray[2];
            data[8] = valueAsByteArray[3];
            data[9] = (byte)';';
            if (addNewline)
            {
                data[10] = (byte)'\r';
                data[11] = (byte)'\n';
            }

            return SendData(data, retries);
        }

        /// <summary>
        /// Sends the value × 100 as a signed 32-bit big-endian integer. Example: 55.5 gives 5550 =
        /// 0x000015AE, sent as 00 00 15 AE. Values above about 21 474 836 throw OverflowException
        /// from Convert.ToInt32.
        /// </summary>
        public int Command_SetPoint(double setpoint)
        {
            long setpointAsInt = 0;
            setpoint = setpoint * 100;
            // Convert.ToInt32 rounds to nearest, with halves going to even, so 0.125 × 100 = 12.5
            // becomes 12.
            setpointAsInt = Convert.ToInt32(setpoint);

            byte[] data = new byte[] { (byte)'S', (byte)'Y', (byte)'N', (byte)'C', COMMAND_SETPOINT, 0, 0, 0, 0, 59 };
            // Negative values are sign-extended into the long, so the masks produce two's
            // complement. Example: -5.0 gives -500, sent as FF FF FE 0C.
            data[5] = (byte)(((setpointAsInt & 0xff000000) >> 24));
            data[6] = (byte)(((setpointAsInt & 0x00ff0000) >> 16));
            data[7] = (byte)(((setpointAsInt & 0x0000ff00) >> 8));
            data[8] = (byte)(((setpointAsInt & 0x000000ff)));

            // Up to 3 attempts, with a 1.5 s wait and then a 2 s wait. The method returns 0 once
            // the frame was sent, or -1 when all three attempts failed.
            if (!SendData(data))
            {
                Thread.Sleep(1500);

                if (!SendData(data))
                {
                    Thread.Sleep(2000);

                    if (!SendData(data)) return -1;
                }
            }

            return 0;
        }
        public int Command_SetWarmupBoost(double warmupboost)
        {
            long warmupboostAsInt = 0;
            warmupboost = warmupboost * 100;
            warmupboostAsInt = Convert.ToInt32(warmupboost);

            byte[] data = new byte[] { (byte)'S', (byte)'Y', (byte)'N', (byte)'C', COMMAND_WARMUPBOOST, 0, 0, 0, 0, 59 };
            data[5] = (byte)(((warmupboostAsInt & 0xff000000) >> 24));
            data[6] = (byte)(((warmupboostAsInt & 0x00ff0000) >> 16));
            data[7] = (byte)(((warmupboostAsInt & 0x0000ff00) >> 8));
            data[8] = (byte)(((warmupboostAsInt & 0x000000ff)));

            if (!SendData(data))
            {
                Thread.Sleep(1500);

                if (!SendData(data))
                {
                    Thread.Sleep(2000);

                    if (!SendData(data)) return -1;
                }
            }
            return 0;
        }
        public int Command_SetPressure(bool PressureMode, double pressure)
        {
            long pressureAsInt = 0;
            pressure = pressure * 100;
            pressureAsInt = Convert.ToInt32(pressure);
            // With PressureMode false, all four value bytes are 0xFF, whatever pressure was given.
            if (!PressureMode)
            {
                pressureAsInt = 0xffffffff;
            }

            byte[] data = new byte[] { (byte)'S', (byte)'Y', (byte)'N', (byte)'C', COMMAND_PRESSURE, 0, 0, 0, 0, 59 };
            data[5] = (byte)(((pressureAsInt & 0xff000000) >> 24));
            data[6] = (byte)(((pressureAsInt & 0x00ff0000) >> 16));
            data[7] = (byte)(((pressureAsInt & 0x0000ff00) >> 8));
            data[8] = (byte)(((pressureAsInt & 0x000000ff)));

            if (!SendData(data))
            {
                Thread.Sleep(1500);

                if (!SendData(data))
                {
                    Thread.Sleep(2000);

                    if (!SendData(data)) return -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// true maps to COMFORT, false to ECO.
        /// </summary>
        public int Command_SetLegionella(bool LegionellaComfort)
        {
            if (LegionellaComfort)
                return Command_SetLegionella(HWTCParam.EcoModeEnum.COMFORT);
            else
                return Command_SetLegionella(HWTCParam.EcoModeEnum.ECO);
        }

        public int Command_SetLegionella(HWTCParam.EcoModeEnum EcoMode)
        {

            byte LegionellaAsByte = (byte)EcoMode;

            byte[] data = new byte[] { (byte)'S', (byte)'Y', (byte)'N', (byte)'C', COMMAND_LEGIONELLA, 0, 0, 0, 0, 59 };
            // The mode goes as a single byte in the first value position. The other three stay 0.
            data[5] = LegionellaAsByte;

            if (!SendData(data))
            {
                Thread.Sleep(1500);

                if (!SendData(data))
                {
                    Thread.Sleep(2000);

                    if (!SendData(data)) return -1;
                }
            }
            return 0;
        }


        public int Command_ClearCounters()
        {
            // All value bytes 0xFF. The list below names the counters the controller keeps.
            byte[] data = new byte[] { (byte)'S', (byte)'Y', (byte)'N', (byte)'C', COMMAND_CLEARCOUNTERS, 0xff, 0xff, 0xff,0xff, 59 };
            // 1 = timestamp;
            // 2 = connection interruptions;
            // 3 = flowsensor pulses;
            // 4 pump run time;
            // 5 flame on time;
            // 6 dhw demand time;
            // 7 ch demand time;
            // 8 dhw & ch demand time.

            if (!SendData(data))
            {
                Thread.Sleep(1500);

                if (!SendData(data))
                {
                    Thread.Sleep(2000);

                    if (!SendData(data)) return -1;
                }
            }
            return 0;
        }

        public int Command_Store()
        {
            byte[] data = new byte[]{
										(byte)'S',
										(byte)'Y',
										(byte)'N',
										(byte)'C',
										COMMAND_STORE,
										0,
										0,
										0,
										0,
										59
									};
            if (!SendData(data))
            {
                Thread.Sleep(1500);

                if (!SendData(data))
                {
                    Thread.Sleep(2000);

                    if (!SendData(data)) return -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// The reply arrives asynchronously as a parameter line in Parse. Use
        /// CommandCallback_getParam to get a timeout as well.
        /// </summary>
        public int Command_GetParam()
        {
            byte[] data = new byte[]{
										(byte)'S',
										(byte)'Y',
										(byte)'N',
										(byte)'C',
										COMMAND_GETPARAM,
										0,
										0,
										0,
										0,
										59
									};
            if (!SendData(data))
            {
                Thread.Sleep(1500);

                if (!SendData(data))
                {
                    Thread.Sleep(2000);

                    if (!SendData(data)) return -1;
                }
            }
            return 0;
        }

		/// <summary>
		/// number selects the slot and must be 0 to 8, or the array index throws. The value is
		/// scaled × 100 like the setpoint.
		/// </summary>
		public int Command_SandboxSetParam(int number, double param_value)
		{
			byte[] commands = new byte[9] { COMMAND_SANDBOXSETPARAM0, COMMAND_SANDBOXSETPARAM1, COMMAND_SANDBOXSETPARAM2,
				COMMAND_SETSANBOXPARAM3, COMMAND_SETSANBOXPARAM4, COMMAND_SETSANBOXPARAM5, 
				COMMAND_SETSANBOXPARAM6, COMMAND_SETSANBOXPARAM7, COMMAND_SETSANBOXPARAM8 };

			long param_value_as_int = Convert.ToInt32(param_value * 100);

			byte[] data = new byte[]{
										(byte)'S',
										(byte)'Y',
										(byte)'N',
										(byte)'C',
										0,
										0,
										0,
										0,
										0,
										59
		                             };
			data[4] = commands[number];
			data[5] = (byte)(((param_value_as_int & 0xff000000) >> 24));
			data[6] = (byte)(((param_value_as_int & 0x00ff0000) >> 16));
			data[7] = (byte)(((param_value_as_int & 0x0000ff00) >> 8));
			data[8] = (byte)(((param_value_as_int & 0x000000ff)));

			if (!SendData(data))
			{
				Thread.Sleep(1500);

				if (!SendData(data))
				{
					Thread.Sleep(2000);

					if (!SendData(data)) return -1;
				}
			}
			return 0;
		}

        public int Command_SandboxRestart()
        {
            byte[] data = new byte[]{
										(byte)'S',
										(byte)'Y',
										(byte)'N',
										(byte)'C',
										COMMAND_SANBOXRESTART,
										0,
										0,
										0,
										0,
										59
									};

            if (!SendData(data))
            {
                Thread.Sleep(1500);

                if (!SendData(data))
                {
                    Thread.Sleep(2000);

                    if (!SendData(data)) return -1;
                }
            }
            return 0;
        }
        /// <summary>
        /// Sends intValue unscaled as a signed 32-bit big-endian integer with the given type byte.
        /// </summary>
        public int Command_SendInt32(byte command, int intValue)
        {
            long intValueAsInt = intValue;

            byte[] data = new byte[] { (byte)'S', (byte)'Y', (byte)'N', (byte)'C', 0, 0, 0, 0, 0, 59 };
            data[4] = command;
            data[5] = (byte)(((intValueAsInt & 0xff000000) >> 24));
            data[6] = (byte)(((intValueAsInt & 0x00ff0000) >> 16));
            data[7] = (byte)(((intValueAsInt & 0x0000ff00) >> 8));
            data[8] = (byte)(((intValueAsInt & 0x000000ff)));

            if (!SendData(data))
            {
                Thread.Sleep(1500);

                if (!SendData(data))
                {
                    Thread.Sleep(2000);

                    if (!SendData(data)) return -1;
                }
            }
            return 0;
        }
        public int Command_Shutoff(bool bValue)
        {
            return Command_SendBool(COMMAND_SETPREPAYSHUTOFF, bValue);
        }
        public int Command_CHCtrl(bool bValue)
        {
            return Command_SendBool(COMMAND_SETCENTRALHEATINGCONTROL, bValue);
        }
        /// <summary>
        /// true sends 1 and false sends 0 in the first value byte.
        /// </summary>
        public int Command_SendBool(byte command, bool bValue)
        {
            byte Value = 0;
            if (bValue) Value = 1;
            else Value = 0;

            byte[] data = new byte[] { (byte)'S', (byte)'Y', (byte)'N', (byte)'C', 0, 0, 0, 0, 0, 59 };
            data[4] = command;
            data[5] = Value;

            if (!SendData(data))
            {
                Thread.Sleep(1500);

                if (!SendData(data))
                {
                    Thread.Sleep(2000);

                    if (!SendData(data)) return -1;
                }
            }
            return 0;
        }


        /// <summary>
        /// Scales by 100 before sending. Example: a curve K of 1.35 is sent as 135.
        /// </summary>
        public int Command_SendFloat(byte command, double floatValue)
        {
            
            floatValue = floatValue * 100;
            return Command_SendInt32(command, Convert.ToInt32(floatValue));
        }
        public int Command_SetDHReturnLimit(double dhreturnlimit)
        {
            return Command_SendFloat(COMMAND_DHRETURNLIMIT, dhreturnlimit);
        }

        public int Command_SetHESupply(double hesupply)
        {
            return Command_SendFloat(COMMAND_HESUPPLY, hesupply);
        }

        public int Command_SetPumpTimeout(int pumptimeout)
        {
            return Command_SendInt32(COMMAND_SETPUMPTIMEOUT, pumptimeout);
        }

        public int Command_SetEcoHeatTime(int durationMIN)
        {
            return Command_SendInt32(COMMAND_SETDHWEXCHANGERECOHEAT_TIME, durationMIN);
        }
        public int Command_SetEcoHeatTemperature(double temperature)
        {
            return Command_SendFloat(COMMAND_SETDHWEXCHANGERECOHEAT_TEMPERATURE, temperature);
        }
        public int Command_SetAntiLegionella(bool yesno)
        {
            return Command_SendBool(COMMAND_SETDHWEXCHANGERANTILEGIONELLA, yesno);
        }

        public int Command_SetHEProtectionMode(bool mode)
        {
            byte Boost = 0;
            if (mode) Boost = 1;
            else Boost = 0;

            byte[] data = new byte[] { (byte)'S', (byte)'Y', (byte)'N', (byte)'C', COMMAND_SETHEPROTECTIONMODE, 0, 0, 0, 0, 59 };
            data[5] = Boost;

            if (!SendData(data))
            {
                Thread.Sleep(1500);

                if (!SendData(data))
                {
                    Thread.Sleep(2000);

                    if (!SendData(data)) return -1;
                }
            }
            return 0;
        }
        public int Command_SetPumpProtection(bool enable)
        {
            return Command_SendBool(COMMAND_SETPUMPPROTECTION, enable);
        }
        public int Command_SetHeaterCurveK(double kvalue)
        {
            return Command_SendFloat(COMMAND_SETHEATERCURVE_K, kvalue);
        }
        public int Command_SetHeaterCurveOffset(double offset)
        {
            return Command_SendFloat(COMMAND_SETHEATERCURVE_OFFSET, offset);
        }
        public int Command_SetOutsideTemperature(double temperature)
        {
            return Command_SendFloat(COMMAND_SETOUTSIDETEMP, temperature);
        }
        /// <summary>
        /// The timer is armed before the request is written, so even an immediate reply finds it
        /// armed and cancels it.
        /// </summary>
        public void CommandCallback_getParam()
        {
            CommandTimerInit();
            Command_GetParam();
        }

        /// <summary>
        /// Fires on a thread-pool thread 5 s after arming. An event with no parameter data tells
        /// listeners the request got no reply.
        /// </summary>
        private void CommandTimerCallback(object state)
        {
            lock (_commandLock)
            if (_bCommandTimerArmed)
            {
                if (HWTCParamUpdate != null)
                {
                    HWTCParamEventArgs e = new HWTCParamEventArgs();
                    HWTCParamUpdate(this, e);

                }
                _bCommandTimerArmed = false;
            }
        }

        /// <summary>
        /// Re-arming restarts the 5 s window, so repeated requests share one timer.
        /// </summary>
        private void CommandTimerInit()
        {
            if (_CommandTimer == null)
            {
                _CommandTimer = new System.Threading.Timer(CommandTimerCallback, null, TIME_COMMANDTIMEOUT_IN_MILLISECONDS, -1);
            }
            else
            {
                _CommandTimer.Change(TIME_COMMANDTIMEOUT_IN_MILLISECONDS, -1);
            }

            _bCommandTimerArmed = true;
        }
        private volatile bool _shouldStop;

        #region IDisposable Members

        private bool IsDisposed { get; set; }

        /// <summary>
        /// Dispose method
        /// </summary>
        /// <remarks>
        /// Disposes of the resources (other than memory) used by the class.
        /// </remarks>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Internal Dispose
        /// </summary>
        /// <param name="disposing">
        /// Boolean value indicating whether or not this method has been called
        /// by the user.  If TRUE, methods within the object may also be referenced.
        /// If false, the only references allowed are to member variables.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                if (!IsDisposed)
                {
                    if (disposing)
                    {
                        // Dispose managed resources here

                        if (_timer != null)
                        {
                            _timer.Dispose();
                            _timer = null;
                        }

                        if (_CommandTimer != null)
                        {
                            _CommandTimer.Dispose();
                            _CommandTimer = null;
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
                }
            }
            finally
            {
                IsDisposed = true;
            }
        }

        ~Worker()
        {
            Dispose(false);
        }

        #endregion

        public event OnLogging Logging;

        /// <summary>
        /// Local Log Handler
        /// </summary>
        /// <remarks>
        /// Passes the message to the user supplied logging handler.
        /// </remarks>
        private void Log(TraceLevel Level, object messageObj, params object[] args)
        {
            string msg = messageObj.ToString();

            string sMsg = args.Length > 0 ? string.Format(msg, args) : msg;
            if (Logging != null)
                Logging(Level, sMsg);
            else
                System.Diagnostics.Trace.WriteLine(sMsg);
        }
    }
}
