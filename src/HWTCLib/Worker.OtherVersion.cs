/*
 * Runs a blocking read loop on a serial port that turns each received line into typed events and a
 * CSV log, and builds fixed ten-byte command frames to send setpoints and settings back. DoWork
 * opens the log file and then the port, and reads lines until RequestStop is called. Parse hands
 * each line to a chain of extractors, and the first one whose filter accepts it decides which
 * event is raised. A one-shot timer replaces the log file a day after each file is opened. A
 * second one-shot timer, armed by CommandCallback_getParam, raises a parameter event carrying no
 * data if neither a parameter reply nor a sandbox reply arrives within five seconds. Every command
 * method uses the same frame layout and a send of up to three attempts with pauses between them.
 */
using System;
using System.IO;
using System.IO.Ports;
using HWTCLib;
using LoggerLib;
using System.Threading;
using System.Diagnostics;

namespace HWTCLib
{
    /// <summary>
    /// Owns the serial port, the log writer and both timers. Set ComPort and call SetPath before
    /// DoWork, because DoWork blocks its caller until RequestStop is called from another thread.
    /// </summary>
    public class Worker : IDisposable
    {
        #region constants

        /// <summary>
        /// This is the period used for File creation.
        /// </summary>
        private const long TIME_INTERVAL_IN_MILLISECONDS = 86400000;
        /// <summary>
        /// Five seconds is how long CommandTimerInit waits for a parameter or sandbox reply before
        /// CommandTimerCallback reports a timeout.
        /// </summary>
        private const long TIME_COMMANDTIMEOUT_IN_MILLISECONDS = 5000;
        /// <summary>
        /// Each code is written into byte 4 of a command frame, right after the four header bytes,
        /// and tells the controller which value the next four bytes carry.
        /// </summary>
        public const int COMMAND_SETPOINT                   = 9;
        public const int COMMAND_LEGIONELLA                 = 10;
        public const int COMMAND_PRESSURE                   = 11;
        public const int COMMAND_WARMUPBOOST                = 12;
        public const int COMMAND_STORE                      = 13;
        public const int COMMAND_GETPARAM                   = 14;
        public const int COMMAND_CLEARCOUNTERS              = 15;
        public const int COMMAND_SANBOXRESTART              = 17;
        /// <summary>
        /// Codes 18 to 20 and 25 to 30 are the nine sandbox parameter slots.
        /// Command_SandboxSetParam reaches them by index 0 to 8 through its own table, not through
        /// these constants.
        /// </summary>
        public const int COMMAND_SANDBOXSETPARAM0           = 18;
        public const int COMMAND_SANDBOXSETPARAM1           = 19;
        public const int COMMAND_SANDBOXSETPARAM2           = 20;
        public const int COMMAND_DHRETURNLIMIT              = 21;
        public const int COMMAND_HESUPPLY                   = 22;
        public const int COMMAND_SETPUMPTIMEOUT             = 23;
        public const int COMMAND_SETHEPROTECTIONMODE        = 24;
        public const int COMMAND_SETSANBOXPARAM3            = 25;
        public const int COMMAND_SETSANBOXPARAM4            = 26;
        public const int COMMAND_SETSANBOXPARAM5            = 27;
        public const int COMMAND_SETSANBOXPARAM6            = 28;
        public const int COMMAND_SETSANBOXPARAM7            = 29;
        public const int COMMAND_SETSANBOXPARAM8            = 30;
        public const int COMMAND_SETOUTSIDETEMP             = 31;

        /// <summary>
        /// These three go through the generic helpers: the eco-heat time as a plain integer, the
        /// eco-heat temperature scaled by 100, and the anti-legionella flag as a single byte.
        /// </summary>
        public const int COMMAND_SETDHWEXCHANGERECOHEAT_TIME          =  32;
        public const int COMMAND_SETDHWEXCHANGERECOHEAT_TEMPERATURE   =  33;
        public const int COMMAND_SETDHWEXCHANGERANTILEGIONELLA        =  34;
        #endregion

        #region Event Handler(s) and property

        /// <summary>
        /// Each handler receives the worker as sender and an args object wrapping a record. Parse
        /// builds a new record for every telegram, so one record is not reused for the next line.
        /// </summary>
        public delegate void HWTCDataUpdateHandler(object sender, HWTCDataEventArgs e);
        public delegate void HWTCStatUpdateHandler(object sender, HWTCStatEventArgs e);
        public delegate void HWTCParamUpdateHandler(object sender, HWTCParamEventArgs e);
        public delegate void HWTCSandUpdateHandler(object sender, HWTCSandEventArgs e);
        /// <summary>
        /// This is a plain delegate field, not an event. Parse passes it the extracted display
        /// text, and when it is null the raw display telegram is logged instead.
        /// </summary>
        public Action<string> HWTCLCDHandler;

        // HWTCData OnUpdateHWTCData
        public event HWTCDataUpdateHandler OnUpdateHWTCData;

        // HWTCStat OnUpdateHWTCStat
        public event HWTCStatUpdateHandler OnUpdateHWTCStat;

        // HWTCParam OnUpdateHWTCParam
        public event HWTCParamUpdateHandler OnUpdateHWTCParam;

        // HWTCSand OnUpdateHWTCSand
        public event HWTCSandUpdateHandler OnUpdateHWTCSand;

        /// <summary>
        /// Full name of the log file opened most recently. If creating a new file fails, it keeps
        /// the previous name, because it is set only after the writer opens.
        /// </summary>
        public string CurrentFileName
        {
            get { return _currentFilename; }
            private set { _currentFilename = value; }
        }

        #endregion

        /// <summary>
        /// SerialInit reads this inside DoWork, so it must be set before DoWork starts. Changing it
        /// later does not affect the port already opened.
        /// </summary>
        public string ComPort = "";

        /// <summary>
        /// Volatile so that the loop in DoWork sees a RequestStop made on another thread.
        /// </summary>
        private volatile bool _shouldStop;
        /// <summary>
        /// Created by SerialInit inside DoWork. The command methods write through it, so they can
        /// only succeed once DoWork has opened the port.
        /// </summary>
        private SerialPort _serialDevice;
        /// <summary>
        /// Each extractor offers Filter, which decides whether a line is its telegram type, and
        /// Extract, which fills the given record and reports success.
        /// </summary>
        private HWTCDataExtract _hwtcDataExtractor = new HWTCDataExtract();
        private HWTCStatExtract _hwtcStatExtractor = new HWTCStatExtract();
        private HWTCParamExtract _hwtcParamExtractor = new HWTCParamExtract();
        private HWTCSandExtract _hwtcSandExtractor = new HWTCSandExtract();
        private HWTCLCDExtract _hwtcLCDExtractor = new HWTCLCDExtract();
        /// <summary>
        /// FileInit replaces this on each daily rollover. It is null when the last creation failed.
        /// The rollover and Parse's writes hold _fileLock.
        /// </summary>
        private StreamWriter _FileWriter;
        private readonly object _fileLock = new object();
        /// <summary>
        /// Both timers are one-shot and are re-armed with Change instead of being created again.
        /// _timer drives the daily rollover and _CommandTimer the reply timeout.
        /// </summary>
        private Timer _timer;
        private Timer _CommandTimer;
        /// <summary>
        /// An empty path puts the log file in the current working directory.
        /// </summary>
        private string _path = "";
        private string _currentFilename = "";
        /// <summary>
        /// True from CommandTimerInit until a parameter or sandbox reply arrives or the timeout
        /// fires. Whichever comes first clears it, so one arming raises the timeout event at most
        /// once; both test and clear it under _commandLock.
        /// </summary>
        private bool _bCommandTimerArmed = false;
        private readonly object _commandLock = new object();

        /// <summary>
        /// Takes effect for the next file FileInit creates, so it must be called before DoWork for
        /// the first file to use it.
        /// </summary>
        public void SetPath(string path)
        {
            _path = path;
        }

        /// <summary>
        /// This method periodically reads from the serial port
        /// and sends out an event whenever new data is received.
        /// </summary>
        public void DoWork()
        {
            // The log file is opened before the port, so a writer already exists when the first
            // data telegram is read.
            Log(TraceLevel.Info,"Serial Port = {0}", ComPort);
            //  create a new file  
            FileInit();           

            // Open the desired serial port, using the default settings.
            SerialInit();
            // While the port is open, each pass blocks in ReadLine for at most the one-second
            // ReadTimeout, so a stop request is noticed within about a second.
            while (!_shouldStop)
            {
                if (_serialDevice.IsOpen)
                {
                    // ReadLine returns one line without its CR LF ending. A TimeoutException only
                    // means no complete line arrived in time, and the loop simply goes round
                    // again.
                    try
                    {
                        // read data
                        string message = _serialDevice.ReadLine();
                        Parse(message);  
                    }
                    catch (TimeoutException)
                    {
                        // Nothing to do here
                    }
                    catch (System.Exception e)
                    {
                        // Any other failure, whether from the port, from Parse or from an event
                        // handler, is logged and the loop carries on. One bad telegram or one
                        // throwing subscriber therefore does not end the reading.
                        Log(TraceLevel.Info, e.ToString());
                    }
                }
            }

            // Only the port is closed here. The log writer and the timers stay alive until
            // Dispose.
            if (_serialDevice.IsOpen)
            {
                _serialDevice.Close();
            }
            Log(TraceLevel.Info, "worker thread: terminated gracefully.");
        }

        /// <summary>
        /// This method should be called when worker thread should be stoped.
        /// </summary>
        public void RequestStop()
        {
            // This only sets the flag. DoWork finishes its current read, closes the port and
            // returns.
            _shouldStop = true;
        }

        #region File handling routines        
        
        /// <summary>
        /// This method initializes the filehandling. Creates a new file
        /// and sets the timer to create the next one after one day.
        /// </summary>
        private void FileInit()
        {
            string filename = "";
            // The name comes from the local time. For example, with path C:\logs the file is
            // C:\logs\hwtc_log_ followed by year_month_day_hour_minute_second and .csv. With no
            // path, the bare name is used in the current directory.
            string now = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss");
            if (_path.Length > 0)
            {
                filename = @_path + @"\hwtc_log_" + now + ".csv";
            }
            else
            {
                filename = "hwtc_log_" + now + ".csv";
            }
            
            // ensure we discard the previous file
            if (_FileWriter != null)
            {
                // The old writer is closed first, so its buffered lines reach disk before the
                // field points at the new file.
                _FileWriter.Close();
            }

            // create a new file            
            try
            {
                // Open our log file
                _FileWriter = new StreamWriter(filename);
                // Set only after the writer opened successfully.
                CurrentFileName = filename;
                Log(TraceLevel.Info, "File : " + filename + " created. ");
        
            }
            catch (Exception e)
            {
                // can not continue without a file.  
                _FileWriter = null;
                // On failure the writer stays null. The rollover timer below is still armed, so
                // the next day tries again.
                Log(TraceLevel.Info,"Could not create " + filename + ". (" + e.ToString() + ")");
            }

            // (re)start timer on worker thread
              if (_timer == null)
              {
                  // Fires once after 86400000 ms, which is 24 hours. FileCallback then calls
                  // FileInit again, and that call takes the Change branch, so each file lasts one
                  // day counted from its own creation, not from midnight.
                  _timer = new Timer(
                              new TimerCallback(FileCallback),
                              null,
                              TIME_INTERVAL_IN_MILLISECONDS,
                              -1);  //this disables the periodic timer
              }
              else
              {
                  _timer.Change(
                              TIME_INTERVAL_IN_MILLISECONDS,
                              -1);
              }
                      
        }

        /// <summary>
        /// System.Threading.Timer runs this on a thread-pool thread, not on the thread running
        /// DoWork.
        /// </summary>
        private void FileCallback(object state)
        {

            lock (_fileLock) FileInit();
        }

        
        /// <summary>
        /// Parse only writes lines and never flushes, so lines reach the file when the buffer
        /// fills, when this is called or when the writer is closed. Any failure here, including
        /// having no writer open, is logged as an error and not thrown.
        /// </summary>
        public void FileFlush()
        {
            /* sync all output buffers */
            try
            {
                _FileWriter.Flush();
            }
            catch (Exception)
            {
                //log could not flush file
                Log(TraceLevel.Error, "Could flush {0}", CurrentFileName);
            }
        }

        #endregion

        #region Serial communication routines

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
                // NewLine decides where ReadLine splits the incoming stream into telegrams. With
                // CR LF, a line ending in a bare LF is not returned until a CR LF follows.
                _serialDevice.NewLine = "\r\n";
                // The one-second read timeout is what lets DoWork check _shouldStop regularly
                // instead of blocking forever on a quiet line.
                _serialDevice.ReadTimeout = 1000;
                _serialDevice.WriteTimeout = 1000;
                _serialDevice.Open();
            }
            catch (IOException)
            {
                // Open failures are only logged. DoWork then finds IsOpen false and reads nothing.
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
        
        #endregion
        
        #region data gathering process

        /// <summary>
        /// This method is used to create HWTCData-Object 
        /// that contains the values that whe have just fetched from
        /// serial port.
        /// </summary>
        /// <param name="message"></param>
        private void Parse(string message)
        {
            // perform a Worker data analysis            
            HWTCData HWTCData = new HWTCData();
 
            //  nothing is changed  
            string newMessage = message;

            // is it Telegram Type Worker Data
            if (_hwtcDataExtractor.Filter(message))
            {
                // extracts the value and events to the ui            
                if (_hwtcDataExtractor.Extract(message, HWTCData))
                {
                    // The event is raised only when Extract succeeds. The line is written to the
                    // CSV below for every telegram the data filter accepts, even when Extract
                    // fails, as the local timestamp, a comma and the unchanged text.
                    if (OnUpdateHWTCData != null)
                    {
                        // Create Worker data event
                        HWTCDataEventArgs args = new HWTCDataEventArgs(HWTCData); 
                        // invoke event for process and econometer data  
                        OnUpdateHWTCData(this, args);
                    }
                }
                // store received value in file
                lock (_fileLock)
                    if (_FileWriter != null) _FileWriter.WriteLine(DateTime.Now.ToString() + "," + newMessage);
            }
            else 
            {
                // perform a Worker Status extraction 
                HWTCStat HWTCStat = new HWTCStat();
                // Filters are tried in a fixed order: data, status, parameter, sandbox, display.
                // The first match wins, so a line accepted by an earlier filter never reaches a
                // later one. Status telegrams raise their event but are neither written to the CSV
                // nor logged.
                if (_hwtcStatExtractor.Filter(message))
                {
                    // extracts the value and events to the ui            
                    if (_hwtcStatExtractor.Extract(message, HWTCStat))
                    {
                        if (OnUpdateHWTCStat != null)
                        {
                            // Create Worker State event
                            HWTCStatEventArgs args = new HWTCStatEventArgs(HWTCStat);
                            // invoke event for process and econometer data  
                            OnUpdateHWTCStat(this, args);
                           
                        }
                    }
                }
                else {
                    // perform a Worker Param extraction 
                    HWTCParam HWTCParam = new HWTCParam();
                    // A parameter reply that passes Extract answers a pending
                    // CommandCallback_getParam. The timeout is stopped and disarmed before
                    // subscribers see the data. A reply that fails extraction leaves the timer
                    // running, so the timeout can still fire.
                    if (_hwtcParamExtractor.Filter(message))
                    {
                        // extracts the value and events to the ui            
                        if (_hwtcParamExtractor.Extract(message, HWTCParam))
                        {
                            // clear timer because param answer ok
                            lock (_commandLock)
                            if (_bCommandTimerArmed)
                            {
                                if (_CommandTimer != null)
                                {
                                    // Passing Timeout.Infinite for both arguments stops the timer
                                    // without disposing it, so CommandTimerInit can re-arm it
                                    // later with Change.
                                    _CommandTimer.Change(
                                                Timeout.Infinite,
                                                Timeout.Infinite);
                                }
                                _bCommandTimerArmed = false;
                            }

                            if (OnUpdateHWTCParam != null)
                            {
                                // Create Worker Param event
                                HWTCParamEventArgs args = new HWTCParamEventArgs(HWTCParam);
                                // invoke event for parameter data  
                                OnUpdateHWTCParam(this, args);

                            }
                            // Successful parameter replies are also written raw to the log.
                            Log(TraceLevel.Info, message);
                        }
                    }
                    else
                    {
                        // perform a Worker Sandbox extraction 
                        HWTCSand HWTCSand = new HWTCSand();
                        if (_hwtcSandExtractor.Filter(message))
                        {
                            // extracts the value and events to the ui            
                            if (_hwtcSandExtractor.Extract(message, HWTCSand))
                            {
                                // clear timer because param answer ok
                                lock (_commandLock)
                                if (_bCommandTimerArmed)
                                {
                                    // A sandbox reply also counts as an answer and clears the same
                                    // timeout that parameter replies clear.
                                    if (_CommandTimer != null)
                                    {
                                        _CommandTimer.Change(
                                                    Timeout.Infinite,
                                                    Timeout.Infinite);
                                    }
                                    _bCommandTimerArmed = false;
                                }

                                if (OnUpdateHWTCSand != null)
                                {
                                    // Create Worker Sandbox event
                                    HWTCSandEventArgs args = new HWTCSandEventArgs(HWTCSand);
                                    // invoke event for sandbox data  
                                    OnUpdateHWTCSand(this, args);

                                }
                                Log(TraceLevel.Info, message);
                            }
                        }
                        else
                        {
                            // This catch covers the display extractor, the handler and the logging
                            // inside. If any of them throws, the raw line is written to the
                            // console instead.
                            try
                            {
                                string LCDStr = null;
                                if (_hwtcLCDExtractor.Filter(message))
                                {
                                    // Extract returns the display text through the out string.
                                    // When it returns false, the telegram is dropped without being
                                    // logged.
                                    if (_hwtcLCDExtractor.Extract(message, out LCDStr))
                                    {
                                        if (this.HWTCLCDHandler != null)
                                        {
                                            this.HWTCLCDHandler(LCDStr);
                                        }
                                        else
                                        {
                                            Log(TraceLevel.Info, message);
                                        }

                                    }
                                }
                                else
                                {
                                    // Lines that no filter accepts are logged. If logging itself
                                    // throws, the line goes to the console.
                                    try
                                    {
                                        Log(TraceLevel.Info, message);
                                    }
                                    catch
                                    {
                                        Console.WriteLine(message);
                                    }
                                }
                            }
                            catch
                            {
                                Console.WriteLine(message);
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region command handling

        /// <summary>
        /// Raises DTR around the write and keeps it raised for one millisecond per byte, which is
        /// 10 ms for a ten-byte frame, before lowering it. Any exception, including a null or
        /// closed port, returns false, and nothing is logged.
        /// </summary>
        public bool SendData(byte[] data)
        {

            try
            {
                _serialDevice.DtrEnable = true;
                _serialDevice.Write(data, 0, data.Length);
                Thread.Sleep(data.Length);
                _serialDevice.DtrEnable = false;
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends the setpoint in hundredths as a signed 32-bit value. The frame is four header
        /// bytes, the command byte, four value bytes with the most significant first, and the
        /// terminator byte, ten bytes in all.
        /// </summary>
        public int Command_SetPoint(double setpoint)
        {
            long ulsetpoint = 0;

            setpoint *= 100.0;

            // Convert.ToInt32 rounds to the nearest integer, sending halves to the even neighbour.
            // For example, 55.5 becomes 5550, which is 0x000015AE and goes out as 00 00 15 AE. A
            // result outside the Int32 range throws OverflowException before anything is sent.
            ulsetpoint = Convert.ToInt32(setpoint);

            byte[] data = new byte[] { /* Header */ 0x53, 0x59, 0x4E, 0x43, 
                                       /* ParamType */ COMMAND_SETPOINT, 
                                       /* setpoint value */ 0, 0, 0, 
                                       /* setpoint value */ 0, /* Terminator */ 0x3B 
                                    };
            // Each mask on the long picks out one byte. A negative setpoint such as -1.5 gives
            // -150, which goes out in two's complement as FF FF FF 6A.
            data[5] = (byte)((ulsetpoint & 0xFF000000) >> 24);
            data[6] = (byte)((ulsetpoint & 0x00FF0000) >> 16);
            data[7] = (byte)((ulsetpoint & 0x0000FF00) >> 8);
            data[8] = (byte)((ulsetpoint & 0x000000FF));
            /* Retry tests until COM device allows proper operation */
            if (!SendData(data))
            {
                // Makes up to three attempts in total, waiting 1.5 s and then 2 s between them,
                // all on the calling thread. 0 is returned once a frame was sent, -1 when all
                // three attempts failed.
                Thread.Sleep(1500);
                if (!SendData(data))
                {
                    Thread.Sleep(2000);
                    if (!SendData(data)) return -1;
                }
            }
            return 0;
        }

        #region new controller

        /// <summary>
        /// Uses the same hundredths encoding as Command_SetPoint under command 12. For example, 2.5
        /// becomes 250 and goes out as 00 00 00 FA.
        /// </summary>
        public int Command_SetWarmupBoost(double warmupboost)
        {
            long ulwarmupboost = 0;

            warmupboost *= 100.0;

            ulwarmupboost = Convert.ToInt32(warmupboost);

            byte[] data = new byte[] { /* Header */ 0x53, 0x59, 0x4E, 0x43, 
                                       /* ParamType */ COMMAND_WARMUPBOOST, 
                                       /* warmupboost value */ 0, 0, 0, 
                                       /* warmupboost value */ 0, /* Terminator */ 0x3B 
                                    };
            data[5] = (byte)((ulwarmupboost & 0xFF000000) >> 24);
            data[6] = (byte)((ulwarmupboost & 0x00FF0000) >> 16);
            data[7] = (byte)((ulwarmupboost & 0x0000FF00) >> 8);
            data[8] = (byte)((ulwarmupboost & 0x000000FF));
            /* Retry tests until COM device allows proper operation */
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
        /// With PressureMode true the pressure goes out in hundredths, so 1.8 sends 00 00 00 B4.
        /// With it false, all four value bytes become FF. The conversion still runs first, so an
        /// out-of-range pressure throws even when the mode is off.
        /// </summary>
        public int Command_SetPressure(bool PressureMode, double pressure)
        {
            long ulpressure = 0;

            pressure *= 100.0;

            ulpressure = Convert.ToInt32(pressure);

            if (!PressureMode)
            {
                ulpressure = 0xFFFFFFFF;
            }

            byte[] data = new byte[] { /* Header */ 0x53, 0x59, 0x4E, 0x43, 
                                       /* ParamType */ COMMAND_PRESSURE, 
                                       /* pressure */ 0, 0, 0, 
                                       /* pressure */ 0, /* Terminator */ 0x3B 
                                    };
            data[5] = (byte)((ulpressure & 0xFF000000) >> 24);
            data[6] = (byte)((ulpressure & 0x00FF0000) >> 16);
            data[7] = (byte)((ulpressure & 0x0000FF00) >> 8);
            data[8] = (byte)((ulpressure & 0x000000FF));
            /* Retry tests until COM device allows proper operation */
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
        /// Only byte 5 carries the flag, 1 for comfort and 0 otherwise. Bytes 6 to 8 stay zero.
        /// </summary>
        public int Command_SetLegionella(bool LegionellaComfort)
        {
            byte ullegionella = 0;

            if (LegionellaComfort)
            {
                ullegionella = 1;
            }
            else
            {
                ullegionella = 0;
            }

            byte[] data = new byte[] { /* Header */ 0x53, 0x59, 0x4E, 0x43, 
                                       /* ParamType */ COMMAND_LEGIONELLA, 
                                       /* legionella comfort flag */ 0, 0, 0, 
                                       /* unused */ 0, /* Terminator */ 0x3B 
                                    };
            data[5] = ullegionella;
            /* Retry tests until COM device allows proper operation */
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
        /// Takes no argument and sends a fixed frame whose four value bytes are all 0xFF.
        /// </summary>
        public int Command_ClearCounters()
        {
            byte[] data = new byte[] {  /* Header */ 0x53, 0x59, 0x4E, 0x43, 
                                        /* ParamType */ COMMAND_CLEARCOUNTERS, 
                                        /* energy value */ 0xFF, 0xFF, 0xFF, 
                                        /* water value */ 0xFF, /* Terminator */ 0x3B 
                                    };

            /* Retry tests until COM device allows proper operation */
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

        #endregion

        /// <summary>
        /// The value bytes are all zero, so command 13 alone selects the action.
        /// </summary>
        public int Command_Store()
        {
            byte[] data = new byte[] { /* Header */ 0x53, 0x59, 0x4E, 0x43, 
                                       /* ParamType */ COMMAND_STORE, 
                                        /* Store any changes to FRAM */ 0x00, 0x00, 0x00, 
                                        /* Store any changes to FRAM */ 0x00, /* Terminator */ 0x3B 
                                    };

            /* Retry tests until COM device allows proper operation */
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
        /// Only sends the request. The reply arrives later through Parse as a parameter telegram.
        /// CommandCallback_getParam wraps this call so that a missing reply is reported.
        /// </summary>
        public int Command_GetParam()
        {
            byte[] data = new byte[] { /* Header */ 0x53, 0x59, 0x4E, 0x43, 
                                       /* ParamType */ COMMAND_GETPARAM, 
                                        /* unused */ 0x00, 0x00, 0x00, 
                                        /* unused */ 0x00, /* Terminator */ 0x3B 
                                    };

            /* Retry tests until COM device allows proper operation */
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
        /// number picks a slot 0 to 8 through the table below; for example, number 3 sends command
        /// 25. Any other number throws IndexOutOfRangeException before sending. The value goes out
        /// in hundredths, like the setpoint.
        /// </summary>
        public int Command_SandboxSetParam(int number, double param_value)
        {
            long ullparam_value = 0;
            int[] SandBoxParam = new int[] { 18, 19, 20, 25, 26, 27, 28, 29, 30 };

            ullparam_value = Convert.ToInt32(param_value * 100.0);

            byte[] data = new byte[] { /* Header */ 0x53, 0x59, 0x4E, 0x43, 
                                       /* ParamType */ (byte) SandBoxParam[number], 
                                       /* param value */ 0, 0, 0,
                                       /* param value */ 0,
                                       /* Terminator */ 0x3B 
                                    };
            data[5] = (byte)((ullparam_value & 0xFF000000) >> 24);
            data[6] = (byte)((ullparam_value & 0x00FF0000) >> 16);
            data[7] = (byte)((ullparam_value & 0x0000FF00) >> 8);
            data[8] = (byte)((ullparam_value & 0x000000FF) >> 0);

            /* Retry tests until COM device allows proper operation */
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
        /// Command 17 with all value bytes zero, sent with the usual three attempts.
        /// </summary>
        public int Command_SandboxRestart()
        {
            byte[] data = new byte[] { /* Header */ 0x53, 0x59, 0x4E, 0x43, 
                                       /* ParamType */ COMMAND_SANBOXRESTART, 
                                       /* restart sandbox */ 0x0, 0, 0, 
                                       /* unused */ 0,
                                       /* Terminator */ 0x3B 
                                    };
            /* Retry tests until COM device allows proper operation */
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
        /// Sends intValue unscaled under any command byte, using the same big-endian layout. For
        /// example, command 23 with 300 sends 00 00 01 2C. Converting an int to Int32 leaves it
        /// unchanged.
        /// </summary>
        public int Command_SendInt32(byte command, int intValue)
        {
            long ullIntValue = 0;

            ullIntValue = Convert.ToInt32(intValue);

            byte[] data = new byte[] { /* Header */ 0x53, 0x59, 0x4E, 0x43, 
                                       /* ParamType */ 0,
                                       /* Command value */ 0, 0, 0,
                                       /* Command value */ 0,
                                       /* Terminator */ 0x3B 
                                    };
            data[4] = (byte)command;
            data[5] = (byte)((ullIntValue & 0xFF000000) >> 24);
            data[6] = (byte)((ullIntValue & 0x00FF0000) >> 16);
            data[7] = (byte)((ullIntValue & 0x0000FF00) >> 8);
            data[8] = (byte)((ullIntValue & 0x000000FF) >> 0);

            /* Retry tests until COM device allows proper operation */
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
        /// Writes 1 or 0 into byte 5 under the given command and leaves bytes 6 to 8 zero. This is
        /// the same layout that Command_SetLegionella and Command_SetHEProtectionMode build by
        /// hand.
        /// </summary>
        public int Command_SendBool(byte command, bool bValue)
        {
            byte ullb = 0;

            if (bValue)
            {
                ullb = 1;
            }
            else
            {
                ullb = 0;
            }

            byte[] data = new byte[] { /* Header */ 0x53, 0x59, 0x4E, 0x43, 
                                       /* ParamType */ 0,
                                       /* Command value */ 0,
                                       /* unused */ 0, 0, 
                                       /* unused */ 0,
                                       /* Terminator */ 0x3B 
                                    };
            data[4] = (byte)command;
            data[5] = ullb;
            /* Retry tests until COM device allows proper operation */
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
        /// Scales by 100 and rounds the same way as Command_SetPoint, so 45.25 goes out as 4525.
        /// Values beyond about 21474836.47 overflow Int32 and throw before sending.
        /// </summary>
        public int Command_SendFloat(byte command, double floatValue)
        {
            floatValue *= 100.0;
            return Command_SendInt32(command, Convert.ToInt32(floatValue));
        }

        /// <summary>
        /// The return limit goes out in hundredths through Command_SendFloat, and the supply value
        /// below does the same.
        /// </summary>
        public int Command_SetDHReturnLimit(double dhreturnlimit)
        {
            return Command_SendFloat(COMMAND_DHRETURNLIMIT, dhreturnlimit);
        }

        public int Command_SetHESupply(double hesupply)
        {
            return Command_SendFloat(COMMAND_HESUPPLY, hesupply);
        }

        /// <summary>
        /// The pump timeout goes out exactly as given, with no scaling.
        /// </summary>
        public int Command_SetPumpTimeout(int pumptimeout)
        {
            return Command_SendInt32(COMMAND_SETPUMPTIMEOUT, pumptimeout);
        }

        /// <summary>
        /// The eco-heat time goes out unscaled, while the eco-heat temperature below is multiplied
        /// by 100.
        /// </summary>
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

        /// <summary>
        /// Builds the same one-byte flag frame as Command_SendBool, under command 24.
        /// </summary>
        public int Command_SetHEProtectionMode(bool mode)
        {
            byte ullmode = 0;

            if (mode)
            {
                ullmode = 1;
            }
            else
            {
                ullmode = 0;
            }

            byte[] data = new byte[] { /* Header */ 0x53, 0x59, 0x4E, 0x43, 
                                       /* ParamType */ COMMAND_SETHEPROTECTIONMODE, 
                                       /* protection mode flag */ 0, 0, 0, 
                                       /* unused */ 0, /* Terminator */ 0x3B 
                                    };
            data[5] = ullmode;
            /* Retry tests until COM device allows proper operation */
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

        #endregion

        #region CommandTimer       

        /// <summary>
        /// Arms the five-second reply timer before sending. A reply that arrives while SendData is
        /// still sleeping therefore finds the timer armed and stops it. Time spent on send retries,
        /// up to 3.5 s of pauses, counts against those five seconds.
        /// </summary>
        public void CommandCallback_getParam()
        {
            CommandTimerInit();
            Command_GetParam();            
        }

        /// <summary>
        /// Command Timeout generate a time out event for a not given answer. 
        /// </summary>
        /// <param name="state"></param>
        private void CommandTimerCallback(object state)
        {
            // Runs on a thread-pool thread. If no reply has cleared the flag, subscribers get
            // OnUpdateHWTCParam with hwtc_param null, so a null record marks a timeout rather than
            // data.
            lock (_commandLock)
            if ( _bCommandTimerArmed )
            {
                if (OnUpdateHWTCParam != null)
                {
                    HWTCParamEventArgs args = new HWTCParamEventArgs();
                    OnUpdateHWTCParam(this, args);
                }
                _bCommandTimerArmed = false;
            }
        }

        /// <summary>
        /// Creates the timer on first use and re-arms it after that. Each call restarts the full
        /// five seconds, even if an earlier request is still pending.
        /// </summary>
        private void CommandTimerInit()
        {
            if (_CommandTimer == null)
            {
                _CommandTimer = new Timer(
                            new TimerCallback(CommandTimerCallback),
                            null,
                            TIME_COMMANDTIMEOUT_IN_MILLISECONDS,
                            -1);  //this disables the periodic timer
            }
            else
            {
                _CommandTimer.Change(
                            TIME_COMMANDTIMEOUT_IN_MILLISECONDS,
                            -1);
            }

            // now our timer is armed
            _bCommandTimerArmed = true;
        }

        #endregion

        #region dispose

        /// <summary>
        /// Set in the finally block of Dispose(bool), so a second Dispose call does nothing.
        /// </summary>
        private bool IsDisposed { get; set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing true, both timers, the log writer and the port are released and their
        /// fields set to null. When called from the finalizer with false, no managed object is
        /// touched. IsDisposed is set in finally, so even a throw during release leaves the object
        /// marked disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                if (!IsDisposed)
                {
                    if (disposing)
                    {                        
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
            // Called only if Dispose was never called, and because it passes false it releases
            // nothing.
            Dispose(false);
        }

        #endregion
        #region logging
        /// <summary>
		/// Log event interface which can be subscribed by
		/// any class wishing to provide extended logging
		/// capabilities
		/// </summary>
		public event OnLogging Logging;

		/// <summary>
		/// Internal method which checks if an event has been
		/// registered with this class, and if so raises it.
		/// Otherwise the message goes to the trace output.
		/// </summary>
		/// <param name="Level"></param>
		/// <param name="messageObj"></param>
		/// <param name="args"></param>
		private void Log(TraceLevel Level, object messageObj, params object[] args)
		{
			// The text goes through String.Format only when args are given, so literal braces in a
			// text without args, such as a path or exception text, are kept as they are.
			string message = messageObj.ToString(); // Hack because format doesn't cope.
			string lmessage = args.Length > 0 ? String.Format(message, args) : message;
            if (Logging != null)
            {
                Logging(Level, lmessage);
            }
            else
            {
                Trace.WriteLine(lmessage);
            }
		}
        #endregion
    }
	
	/// <summary>
	/// Carries the record Parse built from one data telegram to OnUpdateHWTCData subscribers.
	/// </summary>
	public class HWTCDataEventArgs : EventArgs
	{
		public HWTCData hwtc_data
        {
		    get;
		    set;
		}

		public HWTCDataEventArgs(HWTCData data)
		{
			hwtc_data = data; 
		}
    }

    public class HWTCStatEventArgs : EventArgs
    {
        public HWTCStat hwtc_stat
        {
            get;
            set;
        }

        public HWTCStatEventArgs(HWTCStat data)
        {
            hwtc_stat = data;
        }
    }

    public class HWTCParamEventArgs : EventArgs
    {
        public HWTCParam hwtc_param
        {
            get;
            set;
        }

        /// <summary>
        /// Leaves hwtc_param null. CommandTimerCallback uses this constructor to report a reply
        /// timeout.
        /// </summary>
        public HWTCParamEventArgs()
        {
            hwtc_param = null;
        }

        public HWTCParamEventArgs(HWTCParam data)
        {
            hwtc_param = data;
        }
    }

    public class HWTCSandEventArgs : EventArgs
    {
        public HWTCSand hwtc_sand
        {
            get;
            set;
        }

        public HWTCSandEventArgs()
        {
            hwtc_sand = null;
        }

        public HWTCSandEventArgs(HWTCSand data)
        {
            hwtc_sand = data;
        }
    }
}
