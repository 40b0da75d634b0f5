/*
 * Loads one controller log into a queue of parsed records and running statistics. Import opens the
 * file, then Scan reads it once through its own reader to set the timing, data and statistic
 * flags. Only if data records were seen does Import read every line again from the reader it kept,
 * strip the leading timestamp column when present, and hand each line to Parse. Parse filters and
 * extracts a record, enqueues it and feeds UpdateStats, which keeps the previous state between
 * records. Progress events carry increments against a total of twice the file length, one share
 * per pass, and RequestStop sets a flag that the second pass checks on each line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.IO;
using System.Globalization;

namespace HWTCLib
{
    class HWTCWorkingSet : IDisposable
    {
        /// <summary>
        /// Filter and Extract on this object decide which lines become records.
        /// </summary>
        HWTCDataExtract _hwtcDataExtractor = new HWTCDataExtract();
        HWTCStatExtract _hwtcStatExtractor = new HWTCStatExtract();

        public delegate void ProgressBarUpdateHandler(object sender, ProgressBarEventArgs e);
        public event ProgressBarUpdateHandler OnProgressBarUpdate;

        /// <summary>
        /// Holds every record accepted by Parse, in file order; getResults returns this same queue
        /// object.
        /// </summary>
        private Queue _Q;
        private HWTCStat _Stats = new HWTCStat();

        /// <summary>
        /// Set by Scan: _TimePresent when a DAT token is the second field of a line, _DATPresent
        /// and _STATPresent when a DAT or STAT token appears anywhere in a line.
        /// </summary>
        private bool _TimePresent;
        private bool _DATPresent;
        private bool _STATPresent;

        private int _FileSize;

        /// <summary>
        /// Stays open after Import returns and is closed only by Dispose.
        /// </summary>
        private StreamReader _File;

        /// <summary>
        /// Written by RequestStop and read in the Import loop; volatile so the loop sees a write
        /// made from another thread.
        /// </summary>
        private volatile bool _shouldStop;

        public HWTCWorkingSet()
        {
            _Q = new Queue();
        }

        /// <summary>
        /// Returns true when the file held data records and was read to the end. Returns false when
        /// no DAT token was found, when opening or reading threw, or when a stop was requested
        /// midway; after a stop, the queue and statistics keep whatever was parsed so far.
        /// </summary>
        public bool Import(string FileName)
        {
            string message;

            int lineCounter = 0;
            int cumulatedSize = 0;
            int lastInformedLength = 0;

            bool LoadSucceed = true;

            try
            {
                _File = new StreamReader(FileName);
                FileInfo inf = new FileInfo(FileName);

                // Progress steps are counted in line characters and measured against this length.
                _FileSize = (int)inf.Length;

                Log(TraceLevel.Info, "File : " + FileName + " opened. (" + _FileSize.ToString() + " bytes)");

                if (OnProgressBarUpdate != null)
                {
                    // The first event sets the total to twice the length with zero progress,
                    // because the scan pass and the parse pass each report their own share.
                    ProgressBarEventArgs args = new ProgressBarEventArgs(2 * _FileSize, 0);   // reading file then analysing data and stats
                    OnProgressBarUpdate(this, args);
                }

                // Scan uses its own reader, so _File is still at the start of the file when the
                // parse loop below runs.
                Scan(FileName);

                if (_TimePresent)
                {
                    Log(TraceLevel.Info, "Timing information present. ");
                }

                if (_DATPresent)
                {
                    Log(TraceLevel.Info, "Data records present. ");
                }

                if (_STATPresent)
                {
                    Log(TraceLevel.Info, "Statistic records present. ");
                }

                // Without data records nothing is parsed and the statistics are left as they were.
                if (!_DATPresent)
                {
                    Log(TraceLevel.Error, "this file is not a Valid data file . (No Data records found. ) ");

                    LoadSucceed = false;
                    return LoadSucceed;
                }

                ClearStats();

                while (_File.Peek() >= 0)
                {
                    // Checked once per line, so a stop takes effect before the next line is
                    // parsed.
                    if(_shouldStop == true)
                    {
                        return false;
                    }
                    
                    message = _File.ReadLine();
                    cumulatedSize += message.Length;

                    // Events are batched and sent only once at least 10000 more characters have
                    // been read. For example, with lines of 4000 characters the first event
                    // reports 12000 after the third line. A remainder under 10000 at the end is
                    // never reported.
                    if ((cumulatedSize - lastInformedLength) >= 10000)
                    {
                        if (OnProgressBarUpdate != null)
                        {
                            ProgressBarEventArgs args = new ProgressBarEventArgs(2 * _FileSize, cumulatedSize - lastInformedLength);   // reading file then analysing data and stats
                            OnProgressBarUpdate(this, args);
                        }
                        lastInformedLength = cumulatedSize;
                    }

                    // Splitting with a limit of 2 drops only the first field, so "t,DAT,5" becomes
                    // "DAT,5"; a line with no comma is passed on unchanged.
                    if (_TimePresent)
                    {
                        // remove timestamps
                        string[] tokens = message.Split(new char[] { ',' }, 2);

                        if (tokens.Length == 2)
                        {
                            message = tokens[1];
                        }
                    }

                    // lineCounter counts only lines that became records, not every line read.
                    if (Parse(message))
                    {
                        lineCounter += 1;
                    }
                }

                Log(TraceLevel.Info, "Line counter = " + lineCounter);

            }
            catch (Exception ex)
            {
                // Any exception from opening or reading ends the import with false; the reader is
                // closed here, and clearing the reference leaves Dispose nothing to close.
                if (_File != null) _File.Dispose();
                _File = null;

                Log(TraceLevel.Error, "Could not open " + FileName + ". (" + ex.ToString() + ")");
                
                LoadSucceed = false;
            }

            return LoadSucceed;

        }
        /// <summary>
        /// Sets the three presence flags by reading the file from its start and stops early once
        /// both timing and statistics have been seen. If opening fails, the flags keep whatever was
        /// set before the error, and Import then treats the file as having no data.
        /// </summary>
        private void Scan(string FileName)
        {
            string message = "";

            int cumulatedSize = 0;
            int lastInformedLength = 0;

            _TimePresent = false;
            _DATPresent = false;
            _STATPresent = false;

            try
            {
                using (StreamReader sr = new StreamReader(FileName))
                {
                    while (sr.Peek() >= 0)
                    {
                        message = sr.ReadLine();
                        cumulatedSize += message.Length;

                        if ((cumulatedSize - lastInformedLength) >= 10000)
                        {
                            if (OnProgressBarUpdate != null)
                            {
                                ProgressBarEventArgs args = new ProgressBarEventArgs(2 * _FileSize, cumulatedSize - lastInformedLength);   // reading file then analysing data and stats
                                OnProgressBarUpdate(this, args);
                            }
                            lastInformedLength = cumulatedSize;
                        }

                        // Each match is one field: either the text between double quotes, which
                        // may contain commas, or a run of non-comma characters. Empty fields yield
                        // no match, so the index i counts only non-empty fields.
                        MatchCollection mc = Regex.Matches(message, @"(?:""(?<m>[^""]*)"")|(?<m>[^,]+)");

                        var numbersFormat = new NumberFormatInfo { NumberDecimalSeparator = ".", NumberGroupSeparator = "," };
                        numbersFormat.NumberGroupSizes = new int[] { 3 };

                        for (int i = 0, l = mc.Count; i < l; i++)
                        {
                            try
                            {
                                Match m = mc[i];
                                string token = m.Groups["m"].Value;

                                // time
                                if (token == "DAT")
                                {
                                    _DATPresent = true;

                                    // DAT as the second field means one field precedes it on the
                                    // line, which is taken as the timestamp column that Import
                                    // strips.
                                    if (i == 1)
                                    {
                                        _TimePresent = true;
                                    }
                                }

                                // stats
                                if (token == "STAT")
                                {
                                    _STATPresent = true;
                                }
                            }
                            catch (Exception ex_)
                            {
                                continue;
                            }
                        }

                        // Both flags set means DAT was seen too, since timing is only set together
                        // with it, so the remaining lines need not be read.
                        if (_TimePresent & _STATPresent)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (_File != null) _File.Dispose();
                _File = null;

                Log(TraceLevel.Error, "Could not open " + FileName + ". (" + e.ToString() + ")");
            }
        }

        public void RequestStop()
        {
            _shouldStop = true;
        }

        public Queue getResults()
        {
            return _Q;
        }
        
        /// <summary>
        /// Enqueues a new HWTCData built from the parsed one, not the parsed instance itself.
        /// </summary>
        private void Add(HWTCData data)
        {
            HWTCData d = new HWTCData(data);
            _Q.Enqueue(d);
        }

        /// <summary>
        /// Resets the four counters; the previous state that UpdateStats compares against is not
        /// reset here.
        /// </summary>
        private void ClearStats()
        {
            _Stats.hwtc_ErrorCounter = 0;
            _Stats.hwtc_TapCounter = 0;
            _Stats.hwtc_TimeInCurrentState = 0;
            _Stats.hwtc_TotalTapped = 0.0;
        }

        /// <summary>
        /// Control logic state of the last record, which UpdateStats compares against to detect
        /// transitions.
        /// </summary>
        private uint l_previous_state = 0;
        /// <summary>
        /// Adds one sixtieth of the tapping flow to the total when the flow is at least 1.0, so
        /// 12.0 adds 0.2 and 0.5 adds nothing. Time in the current state counts consecutive records
        /// with an unchanged state and restarts at zero on a change. A change into state 4 counts
        /// one tap. A change into 7 or 8 counts one error only when it comes from a state other
        /// than 7 or 8, so the sequence 3, 7, 8, 3 counts one error.
        /// </summary>
        private void UpdateStats(HWTCData data)
        {
            if ( 1.0 <= data.hwtc_flow_TappingwaterFlow)
            {
                _Stats.hwtc_TotalTapped += (data.hwtc_flow_TappingwaterFlow / 60.0);
            }

            if(data.hwtc_control_logic_state == l_previous_state)
            {
                _Stats.hwtc_TimeInCurrentState++;
            }
            else
            {
                if(4u == data.hwtc_control_logic_state)
                {
                    _Stats.hwtc_TapCounter++;
                }
                if (7u == data.hwtc_control_logic_state || 8u == data.hwtc_control_logic_state)
                {
                    if(7u != l_previous_state && 8u != l_previous_state)
                    {
                        _Stats.hwtc_ErrorCounter++;
                    }
                }
                l_previous_state  = data.hwtc_control_logic_state;
                _Stats.hwtc_TimeInCurrentState = 0;
            }
        }
        private bool Parse(string message)
        {
            HWTCData data = new HWTCData();
            bool inserted = false;

            // Lines rejected by Filter never reach Extract; a record is queued and counted only
            // when Extract succeeds.
            if (_hwtcDataExtractor.Filter(message))
            {
                if (_hwtcDataExtractor.Extract(message, data) == true)
                {
                    Add(data);
                    UpdateStats(data);
                    inserted = true;
                }
            }

            return inserted;
        }

        private bool IsDisposed { get; set; }

        public void Dispose()
        {
            Dispose(true);
            // Sopprime il thread Garbage, questo oggetto non ha più bisogno di essere chiuso  
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the explicit Dispose path closes the reader; the finalizer passes false and touches
        /// no managed objects.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                if (!this.IsDisposed)
                {
                    if (disposing && _File != null)
                    {
                        _File.Dispose();
                        _File = null;
                    }
                }
            }
            finally
            {
                IsDisposed = true;
            }
        }

        ~HWTCWorkingSet()
        {
            Dispose(false);
        }


        public HWTCStat Stats
        {
            get { return _Stats; }
        }

        #region Logger
        public event LoggerLib.OnLogging Logging;

        // log a generic event
        private void Log(TraceLevel Level, object messageObj, params object[] args)
        {
            // messageObj is used as a composite format string filled from args, when args are
            // given; otherwise it is logged as it is.
            string message = messageObj.ToString();
            string LOG_MSG = args.Length > 0 ? string.Format(message, args) : message;

            // Falls back to Trace output when nothing is subscribed to Logging.
            if (Logging != null)
                Logging(Level, LOG_MSG);
            else
                Trace.WriteLine(LOG_MSG);
        }
        #endregion

    }
}
