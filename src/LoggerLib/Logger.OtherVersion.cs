/*
 * Formats log messages with a level tag and a timestamp, then sends them to
 * System.Diagnostics.Trace listeners, connected telnet sockets, the console and the EventMsg
 * event. When asked, the constructor registers a rotating file listener and an event log listener
 * in the process-wide Trace.Listeners, so every Trace write in the process reaches them. Log
 * filters by comparing the numeric TraceLevel with the configured level and builds one line. It
 * passes that line to each output in turn, optionally followed by a stack dump, and then flushes
 * Trace. The caller adds and removes telnet sockets and keeps ownership of them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Net.Sockets;
using System.Collections.Generic;

namespace LoggerLib
{
    public class Logger
    {
        public delegate void EventMsgHandler(string msg);
        public event EventMsgHandler EventMsg;

        string LOGFILE;
        string EVENTLOGNAME;
        /// <summary>
        /// Number of rotated files kept beside the live file. A value of 0 turns rotation off,
        /// since MyTextWriterTraceListener.Write shifts files only when this is above 0.
        /// </summary>
        uint m_numCyclicFiles = 0;
        /// <summary>
        /// Size in bytes above which the live file is rotated after a write.
        /// </summary>
        uint m_maxFileSize = 0;

        /// <summary>
        /// Compared with the numeric TraceLevel values: Off 0, Error 1, Warning 2, Info 3, Verbose
        /// 4.
        /// </summary>
        int m_TraceLevelSwitch;
        bool m_LogToFileSwitch;
        bool m_LogToEventlogSwitch;
        /// <summary>
        /// Messages at or below this level get a stack dump, and the Exception overloads also add
        /// the exception's stack trace.
        /// </summary>
        int m_TraceStackLevelSwitch;
        bool m_LogToConsole;

        MyTextWriterTraceListener m_TextTracer;
        EventLogTraceListener m_EventlogTracer;
		private List<Socket> _telnetSockets = new List<Socket>();

        public Logger(string LogFile, uint NumCyclicFiles, uint maxFileSize, string EventLogName, int TraceLevel, bool LogToFile, bool LogToEventLog, bool LogToConsole, int TraceStackLevel)
        {

            LOGFILE = LogFile;
            EVENTLOGNAME = EventLogName;
            m_numCyclicFiles = NumCyclicFiles;
            m_maxFileSize = maxFileSize;
            m_TraceLevelSwitch = TraceLevel;
            m_LogToFileSwitch = LogToFile;
            m_LogToEventlogSwitch = LogToEventLog;
            m_TraceStackLevelSwitch = TraceStackLevel;
            m_LogToConsole = LogToConsole;

            if (m_LogToFileSwitch)
            {

                try
                {

                    string logPath = Path.GetDirectoryName(LOGFILE);
                    // Path.GetDirectoryName returns an empty string for a bare file name, which
                    // needs no directory created.
                    if (logPath.Length > 0) Directory.CreateDirectory(logPath);
                    // The listener opens the file immediately. Any failure here turns file logging
                    // off instead of failing the constructor.
                    m_TextTracer = new MyTextWriterTraceListener(LOGFILE, m_numCyclicFiles, m_maxFileSize);
                    System.Diagnostics.Trace.Listeners.Add(m_TextTracer);
                    m_TextTracer.LogToFile = m_LogToFileSwitch;
                }
                catch (Exception ex)
                {

                    Trace.Write(ex.ToString());
                    m_LogToFileSwitch = false;

                }

            }

            if(m_LogToEventlogSwitch)
            {
                m_EventlogTracer = new EventLogTraceListener(EVENTLOGNAME);
                System.Diagnostics.Trace.Listeners.Add(m_EventlogTracer);
            }
        }


        /// <summary>
        /// A new value takes effect on the next Log call.
        /// </summary>
        public int LogLevel
        {
            set { m_TraceLevelSwitch = value; }
            get { return m_TraceLevelSwitch; }
        }

        public bool LogToFile
        {
            set
            {

                // Turning the switch off keeps the listener registered but makes its Write return
                // early. Turning it on for the first time creates the listener, and if that fails
                // the property reads false afterwards.
                m_LogToFileSwitch = value;

                if (m_TextTracer == null)
                {

                    try
                    {

                        string logPath = Path.GetDirectoryName(LOGFILE);
                        if (logPath.Length > 0) Directory.CreateDirectory(logPath);
                        m_TextTracer = new MyTextWriterTraceListener(LOGFILE, m_numCyclicFiles, m_maxFileSize);
                        System.Diagnostics.Trace.Listeners.Add(m_TextTracer);
                        m_TextTracer.LogToFile = m_LogToFileSwitch;
                    }
                    catch (Exception ex)
                    {

                        Trace.Write(ex.ToString());
                        m_LogToFileSwitch = false;

                    }
                }
                else  // already defined
                {
                    m_TextTracer.LogToFile = m_LogToFileSwitch;
                }
            }
            get { return (m_LogToFileSwitch); }
        }


        public void Log(TraceLevel Level, string message)
        {
            // For example, with level 3 (Info), Error, Warning and Info messages pass and Verbose
            // messages are dropped, while level 0 drops every message except one logged as
            // TraceLevel.Off.
            if (m_TraceLevelSwitch >= ((int)Level))
            {
                string levelIndicator;
                DateTime dt = DateTime.Now;

                switch (Level)
                {

                    case TraceLevel.Error:
                        levelIndicator = "(E)";
                        break;

                    case TraceLevel.Info:
                        levelIndicator = "(I)";
                        break;

                    case TraceLevel.Verbose:
                        levelIndicator = "(V)";
                        break;

                    case TraceLevel.Warning:
                        levelIndicator = "(W)";
                        break;

                    default:
                        levelIndicator = "(?)";
                        break;

                }

                // Pads milliseconds to three digits. For example, 7 becomes "0007", and its last
                // three characters give "007".
                string strMS = "000" + dt.Millisecond.ToString();
                strMS = strMS.Substring(strMS.Length - 3);
                // The prefix then reads like "(I) <date> <time>.007: ", using the current
                // culture's short date and long time forms.
                levelIndicator += string.Format(" {0} {1}.{2}: ", dt.ToShortDateString(), dt.ToLongTimeString(), strMS); 

                // Time stamp it
                levelIndicator += message;
                levelIndicator += "\r\n";
                // Reaches every registered Trace listener, including the file and event log
                // listeners added above.
                System.Diagnostics.Trace.Write(levelIndicator);
                try
                {
                    // A failing socket's exception is swallowed, and the sockets after it in the
                    // list still get this message.
                    if (_telnetSockets.Count > 0)
                    {
                        var encoder = Encoding.ASCII;
                        // ASCII encoding replaces any character above 127 with '?'.
                        var bytes = encoder.GetBytes(levelIndicator);
                        foreach (Socket tscoket in _telnetSockets)
                        {
                            try { tscoket.Send(bytes); } catch (Exception) { }
                        }
                    }
                }
                catch (Exception)
                {
                }

                if (m_LogToConsole)
                    Console.Write(levelIndicator);

                if (EventMsg != null)
                    EventMsg(levelIndicator);

                // The stack dump goes only to Trace listeners. The telnet, console and event
                // outputs do not receive it.
                if (m_TraceStackLevelSwitch >= (int)Level)
                {
                    System.Diagnostics.Trace.Write(this.TraceStack());
                }

                System.Diagnostics.Trace.Flush(); // make sure no chrash of application would occur before all messages are written to log file
            }
        }

        /// <summary>
        /// Prefixes the exception text and, when the stack switch allows, adds ex.StackTrace, then
        /// filters and formats the result through Log like any other message.
        /// </summary>
        public void Log(TraceLevel Level, Exception ex)
        {

            string message = "Exception message : " + ex.ToString();
            if (m_TraceStackLevelSwitch >= (int)Level)
            {
                message = message + "\nexception stack : " + ex.StackTrace;
            }
            Log(Level, message);
        }

        public void Log(TraceLevel Level, Exception ex, string message)
        {

            string fullMessage = "message : " + message + "\nException message : " + ex.ToString();
            if (m_TraceStackLevelSwitch >= (int)Level)
            {
                fullMessage = fullMessage + "\nexception stack : " + ex.StackTrace;
            }
            Log(Level, fullMessage);
        }

        public string TraceStack()
        {
            StringBuilder stackBuilder = new StringBuilder();
            StackTrace stackTrace = new StackTrace(true);
            int nFrameCount = stackTrace.FrameCount;
            for (int iFrame = 0; iFrame < nFrameCount; iFrame++)
            {
                StringBuilder lineBuilder = new StringBuilder();
                StackFrame stackFrame = stackTrace.GetFrame(iFrame);

                // Get the line of source that generated the stack frame.
                int lineNumber = stackFrame.GetFileLineNumber();

                // Get the filename in which the frame was generated.
                string fileName = stackFrame.GetFileName();

                // Get the MethodBase information about the method that generated the stack frame.
                MethodBase methodBase = stackFrame.GetMethod();

                // Get the name of the method.
                string methodName = methodBase.Name;

                // Get the ParameterInfo array for the parameters that were passed to the method.
                ParameterInfo[] arrParameterInfo = methodBase.GetParameters();

                stackBuilder.AppendFormat("\t{0} - line {1}, {2}", fileName, lineNumber, methodName);

                if (arrParameterInfo.Length == 0)
                {
                    stackBuilder.Append("()\r\n");  // no parameters
                }
                else
                {
                    {
                        stackBuilder.Append("(");
                        for (int iParameter = 0; iParameter < arrParameterInfo.Length; iParameter++)
                        {
                            Type parameterType = arrParameterInfo[iParameter].ParameterType;
                            stackBuilder.AppendFormat("{0} {1}", parameterType.ToString(), arrParameterInfo[iParameter].Name);
                            if (iParameter < (arrParameterInfo.Length - 1))
                                stackBuilder.Append(",");
                        }
                        stackBuilder.Append(")\r\n");
                    }
                }
            }

            return stackBuilder.ToString();
        }

		/// <summary>
		/// The caller keeps ownership of the socket. Logger only sends to it and never closes it.
		/// </summary>
		public void AddTelnetClient(Socket socket)
		{
			_telnetSockets.Add(socket);
		}

		/// <summary>
		/// List.Remove returns false for a socket that is not in the list, so removing a socket
		/// twice does nothing.
		/// </summary>
		public void RemoveTelnetClient(Socket socket)
		{
			try
			{
				_telnetSockets.Remove(socket);
			}
			catch(Exception)
			{ }
		}
	}
}
