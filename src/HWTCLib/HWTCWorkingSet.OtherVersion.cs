/*
 * Imports a controller log file in two passes over the same file. Scan reads it once to detect
 * which line formats are present; Import then reads it again through _File, strips any line
 * prefix, and hands each line to Parse. Parse keeps only the lines the data extractor accepts,
 * enqueues a copy of each parsed record in _Q and folds it into the running _Stats. Progress is
 * reported as increments against a total of twice the file size, one share for each pass, and
 * RequestStop is checked once per imported line.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections;
using System.Text.RegularExpressions;
using System.Globalization;

using LoggerLib;

namespace HWTCLib
{
	/// <summary>
	/// Summary description for HWTCWorkingSet.
	/// </summary>
	class HWTCWorkingSet : IDisposable
	{
		/// <summary>
		/// Set by Scan when a DAT token sits at match position 1, which means each line has one
		/// leading field before the record type.
		/// </summary>
		private bool _TimePresent;
		private bool _DATPresent;
		private bool _STATPresent;
		/// <summary>
		/// Set by Scan when some line starts with a bracketed prefix followed by a space.
		/// </summary>
		private bool _TeraTermLogPresent;

        public HWTCStat Stats
        {
            get
            {
                return _Stats;
            }
        }

        public delegate void ProgressBarUpdateHandler(object sender, ProgressBarEventArgs e);
        public event ProgressBarUpdateHandler OnProgressBarUpdate; 
        public event LoggerLib.OnLogging Logging;

        private int _FileSize = 0;
		private StreamReader _File = null;

		private Queue _Q;

		private HWTCDataExtract _hwtcDataExtractor = new HWTCDataExtract();
		private HWTCStatExtract _hwtcStatExtractor = new HWTCStatExtract();

		/// <summary>
		/// Volatile so the read loop sees a stop requested from another thread.
		/// </summary>
		private volatile bool _shouldStop;

        /// <summary>
        /// Holds the state of the state machine from the previous iteration
        /// </summary>
        private uint l_previous_state = 0;

		private HWTCStat _Stats = new HWTCStat();

		public HWTCWorkingSet()
		{
			_Q = new Queue();
		}

		public bool Import(string FileName)
		{
			string line;
			int imported = 0;
			int bytesread = 0;
			bool Result = true;
			int BytesReaded = 0;

			try
			{
				_File = new StreamReader(FileName);

                FileInfo fi = new FileInfo(FileName);

				_FileSize = (int)fi.Length;
				Log(TraceLevel.Info, "File : " + FileName + " opened. (" + _FileSize.ToString() + " bytes)");

                if (null != OnProgressBarUpdate)
                {
                    // Reports the total as twice the file size with zero progress, because Scan
                    // and the import loop each report their own reads.
                    ProgressBarEventArgs e = new ProgressBarEventArgs(2 * _FileSize, 0);
                    OnProgressBarUpdate(this, e);
                }

                // Scan opens its own reader, so _File is still at the start of the file when the
                // loop below begins.
                Scan(FileName);

                if (_TimePresent)
                    Log(TraceLevel.Info, "Timing information present. ");
                if (_DATPresent)
                    Log(TraceLevel.Info, "Data records present. ");
                if (_STATPresent)
	                Log(TraceLevel.Info, "Statistic records present. ");
                if (_TeraTermLogPresent)
                    Log(TraceLevel.Info, "teraterm date present.");

				if (!_DATPresent)
				{
					Log(TraceLevel.Error, "this file is not a Valid data file . (No Data records found. ) ");
					Result = false;
					return Result;
				}

                // Clears only the error, tap, time-in-state and tapped totals; htwc_seconds and
                // hwtc_Counters are left as they are.
                ClearStats();

                while (_File.Peek() >= 0)
                {
					if (_shouldStop)
						return false;

                    line = _File.ReadLine();

					// Counts characters without line terminators, so the sum stays below the file
					// size and progress rarely reaches the total.
					bytesread += line.Length;
					// Each event carries the increment since the last report, at least 10000
					// characters, not the running total. For example, after lines totalling 10230
					// characters the event reports 10230 and counting restarts from there.
					if (bytesread - BytesReaded >= 10000)
					{
                        if (null != OnProgressBarUpdate)
                        {
                            ProgressBarEventArgs e = new ProgressBarEventArgs(2 * _FileSize, bytesread - BytesReaded);
                            OnProgressBarUpdate(this, e);
                        }
                        BytesReaded = bytesread;
					}

                    // new token TimeStamp for Tera Term logs
                    bool hasTeraTermLogTimestamp = false;
                    // Only lines that actually start with the bracket prefix are stripped; other
                    // lines pass through unchanged.
                    if (_TeraTermLogPresent)
                    {
                        Regex teraTermTimestampRegex = new Regex(@"(?<timestamp>\A\[[^\]]*\] )");
                        MatchCollection teraTermTimestampMatches = teraTermTimestampRegex.Matches(line);
                        if (teraTermTimestampMatches.Count == 1)
                        {
                            line = line.Substring(teraTermTimestampMatches[0].Value.Length);
                            hasTeraTermLogTimestamp = true;
                        }
                    }

                    // only if no teraterm timestamp is found
					if ((_TimePresent) && (!hasTeraTermLogTimestamp))
					{
						string[] elements;
						// Splits at the first comma only and keeps the rest, so "t,DAT,1,2"
						// becomes "DAT,1,2"; a line without a comma is kept whole.
						elements = line.Split(new char[] {','}, 2);
						if (elements.Length == 2)
						{
							line = elements[1];
						}
					}

					if (Parse(line))
					{
						imported++;
					}
				}

				Log(TraceLevel.Info, "Line counter = " + imported);
		    }
			catch (Exception ex)
			{
				// Any exception while reading or parsing ends the import with false. Records
				// already queued stay in _Q.
				if (_File != null) _File.Dispose();
				_File = null;
				Log(TraceLevel.Error, "Could not open " + FileName + ". (" + ex.ToString() + ")");
				Result = false;
			}
			return Result;
		}

		/// <summary>
		/// Resets the four format flags, then reads the file with its own reader until both
		/// _TimePresent and _STATPresent are set or the file ends. Because it can stop early,
		/// _TeraTermLogPresent only reflects the lines read up to that point.
		/// </summary>
		private void Scan(string FileName)
		{
			string line = "";
			int ByteRead = 0;
			int BytesReaded = 0;

            _TimePresent = false;
            _DATPresent = false;
            _STATPresent = false;
            _TeraTermLogPresent = false;

            try
            {
                using (StreamReader reader = new StreamReader(FileName))
                {
                    while (reader.Peek() >= 0)
                    {
                        line = reader.ReadLine();

                        ByteRead += line.Length;
                        if (ByteRead - BytesReaded >= 10000)
                        {
                            if (null != OnProgressBarUpdate)
                            {
                                ProgressBarEventArgs e = new ProgressBarEventArgs(2 * _FileSize, ByteRead - BytesReaded);
                                OnProgressBarUpdate(this, e);
                            }
                            BytesReaded = ByteRead;
                        }

                        Regex teraTermTimestampRegex = new Regex(@"(?<timestamp>\A\[[^\]]*\] )");
                        MatchCollection teraTermTimestampMatches = teraTermTimestampRegex.Matches(line);
                        if (teraTermTimestampMatches.Count == 1)
                        {
                            _TeraTermLogPresent = true;
                            line = line.Substring(teraTermTimestampMatches[0].Value.Length);
                        }

                        Regex r = new Regex("(?:\"(?<m>[^\"]*)\")|(?<m>[^,]+)");
                        MatchCollection matches = r.Matches(line);

                        NumberFormatInfo provider = new NumberFormatInfo();
                        provider.NumberDecimalSeparator = ".";
                        provider.NumberGroupSeparator = ",";
                        provider.NumberGroupSizes = new int[] { 3 };

                        int n = matches.Count;
                        int i = 0;

                        while (i < n)
                        {
                            try
                            {
                                Match match = matches[i];
                                String m = match.Groups["m"].Value;
                                // A DAT token at any position sets _DATPresent, but only position
                                // 1 marks a leading time field.
                                if (m == "DAT") // check the second one.
                                {
                                    _DATPresent = true;
                                    if (i == 1)
                                    {
                                        _TimePresent = true;
                                    }
                                }
                                if (m == "STAT") // check the third one.
                                {
                                    _STATPresent = true;
                                }
                            }
                            catch (Exception)
                            {
                            }

                            i++;
                        }

                        // _TimePresent implies _DATPresent, so after this break all three of those
                        // flags are set.
                        if (_TimePresent & _STATPresent)
                        {
                            break;
                        }
                    }
                }

		}
			catch(Exception ex)
			{
				// The error is logged and swallowed, and the import reader _File is also closed.
				// Import then returns false, either through its missing-DAT check or through its
				// own catch.
				if (_File != null) _File.Dispose();
				_File = null;
				Log(TraceLevel.Error, "Could not open " + FileName + ". (" + ex.ToString() + ")");
			}
		}

		/// <summary>
		/// Returns the live queue, not a copy; later imports on the same instance append to it.
		/// </summary>
		public Queue getResults()
		{
			return _Q;
		}

		/// <summary>
		/// Enqueues a copy so the queued record is independent of the instance that Parse just
		/// filled.
		/// </summary>
		private void Add(HWTCData data)
		{
			HWTCData d = new HWTCData(data);
			_Q.Enqueue(d);
		}

		private void ClearStats()
		{
			_Stats.hwtc_ErrorCounter = 0;
			_Stats.hwtc_TapCounter = 0;
			_Stats.hwtc_TimeInCurrentState = 0;
			_Stats.hwtc_TotalTapped = 0.0;
		}

		private void UpdateStats(HWTCData data)
		{				
			// Adds flow / 60 for each record whose flow is at least 1.00; for example, 6.0 adds
			// 0.1, and lower flows add nothing.
			if (data.hwtc_flow_TappingwaterFlow >= 1.00)
			{
				/* 
				 * liters/minute * minutes/second = liters/second
				 */
				_Stats.hwtc_TotalTapped += ((data.hwtc_flow_TappingwaterFlow / 60.00));
			}

            if (data.hwtc_control_logic_state == l_previous_state)
			{
                /*
                 * No state change: increase counter of time in the same state
                 */
				_Stats.hwtc_TimeInCurrentState++;
			}
			else
			{
				/* 
				 * State has changed 
				 */
                if ((uint)hwtc_control_logic.DHWSTATETYPE.DHWSTATETYPE_SDHOTTAPPING == data.hwtc_control_logic_state)
				{
					_Stats.hwtc_TapCounter++;
				}
				// Counts an error only on entry into ALARM or ALARMEEPROM from a state that is
				// neither, so a move from ALARM to ALARMEEPROM is not a new error.
				if ((((uint)hwtc_control_logic.DHWSTATETYPE.DHWSTATETYPE_ALARM == data.hwtc_control_logic_state) || ((uint)hwtc_control_logic.DHWSTATETYPE.DHWSTATETYPE_ALARMEEPROM == data.hwtc_control_logic_state)) && ((uint)hwtc_control_logic.DHWSTATETYPE.DHWSTATETYPE_ALARM != l_previous_state) && ((uint)hwtc_control_logic.DHWSTATETYPE.DHWSTATETYPE_ALARMEEPROM != l_previous_state))
				{
					_Stats.hwtc_ErrorCounter++;
				}

                // ClearStats does not reset this, so a second Import on the same instance compares
                // its first record with the last state of the previous run.
                l_previous_state = data.hwtc_control_logic_state; // update for next interation

                /*
                 * Reset counter of time in the same state
                 */
				_Stats.hwtc_TimeInCurrentState = 0;
            }
        }

		/// <summary>
		/// Returns false for lines the data extractor filters out or fails to extract; only
		/// successful records are queued and counted in the statistics.
		/// </summary>
		private bool Parse(string message)
		{
			HWTCData data = new HWTCData();

			bool parse_succeeded = false;

			if (_hwtcDataExtractor.Filter(message))
			{
				if (_hwtcDataExtractor.Extract(message, data))
				{
					Add(data);
					UpdateStats(data);
					parse_succeeded = true;
				}
			}

			return parse_succeeded;
		}

		public void RequestStop()
		{
			_shouldStop = true;
		}

		private bool _disposed;
		private bool IsDisposed
		{
			get { return _disposed; }
			set { _disposed = value; }
		}
		public void Dispose()
		{
		    Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// With disposing false, as called from the finalizer, the reader is left alone. IsDisposed
		/// is set in finally, so later calls do nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			try
			{
				if (!IsDisposed)
				{
					if (disposing)
					{
						if (_File != null)
						{
							_File.Dispose();
							_File = null;
						}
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

        /// <summary>
        /// messageObj is used as a composite format string when args are given; without args it is
        /// logged as it is, braces included.
        /// </summary>
        private void Log(TraceLevel Level, Object messageObj, params Object[] args)
        {
           String formatStr = messageObj.ToString(); 
           String messageStr = args.Length > 0 ? string.Format(formatStr, args) : formatStr;

            // The text goes to the Logging event when it has subscribers, otherwise to Trace.
            if (null != Logging)
                Logging(Level, messageStr);
            else
                Trace.WriteLine(messageStr);
        }
    }
}
