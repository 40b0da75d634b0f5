/*
 * Sends formatted log lines to several sinks. Logger prefixes each message with a level tag and a
 * timestamp and writes it through Trace, so every listener in the process-wide Trace.Listeners
 * collection receives it, including the file and event-log listeners it registers. It also copies
 * each line to registered sockets, the console and the EventMsg event. MyTextWriterTraceListener
 * writes to one file; once that file grows past a size limit, it renames the older numbered copies
 * up one step and deletes the oldest.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;

namespace LoggerLib
{
    
    /// <summary>
    /// Rotating file listener; writes are dropped until LogToFile is set to true.
    /// </summary>
    class MyTextWriterTraceListener : TextWriterTraceListener
    {
	    
        protected string m_strFile;
        protected uint m_nNumCyclicFiles;
        private uint m_nMaxFileSize;
        private bool m_LogToFileSwitch;

        public MyTextWriterTraceListener(string strFile, uint nNumCyclicFiles, uint nMaxFileSize)
            : base(strFile)
        {
            m_strFile = strFile;
            m_nNumCyclicFiles = nNumCyclicFiles;
            m_nMaxFileSize = nMaxFileSize;
        }

        public bool LogToFile
        {
            set { m_LogToFileSwitch = value; }
        }

        /// <summary>
        /// Each write is flushed so the length on disk is current, then the file is rotated if it
        /// exceeds the limit. Rotation is skipped when the cyclic count is zero, and any error
        /// during the check or the rename is swallowed.
        /// </summary>
        public override void Write(string message)
        {
            // do we log to file?
            if (!m_LogToFileSwitch) return;

            // write
            base.Write(message);
            this.Flush();

            // check whether we have to shift files
            try
            {
                FileInfo fi = new FileInfo(m_strFile);
                if (m_nNumCyclicFiles > 0 && fi.Length > m_nMaxFileSize)
                {
                    // shift
                    this.Close();
                    ShiftLogFile(m_strFile);
                }
            }
            catch { }
        }

        /// <summary>
        /// Trace.WriteLine goes through Write, so it is also dropped while the switch is off and
        /// counts toward the size limit.
        /// </summary>
        public override void WriteLine(string message)
        {
            Write(message + Environment.NewLine);
        }

        /// <summary>
        /// Moves strFile to the next numbered name, after first moving that name's own file further
        /// up, recursively, so no file is overwritten. With a limit of 3, log.txt becomes
        /// log_1.txt, log_1.txt becomes log_2.txt, log_2.txt becomes log_3.txt, and log_3.txt is
        /// deleted because its next number, 4, exceeds the limit. Recursion stops at the first name
        /// that does not exist.
        /// </summary>
        public void ShiftLogFile(string strFile)
        {
            if (!System.IO.File.Exists(strFile)) return;

            // separate base name from extension
            string strBaseName = "";
            string strExt = "";
            uint n = 0;
            int nDot = strFile.LastIndexOf('.');
            if (nDot == -1)
            {
                strBaseName = strFile;
                strExt = "";
            }
            else
            {
                strBaseName = strFile.Substring(0, nDot);
                strExt = strFile.Substring(nDot + 1);
            }

            // do we have a file-number?
            string strBase;
            // A trailing underscore followed by digits is read as the copy number; anything else,
            // such as log_a, and the live file itself, such as log_2024, counts as number 0 and
            // keeps the whole base name.
            int nUnderline = strBaseName.LastIndexOf('_');
            if (strFile == m_strFile || nUnderline == -1 || !uint.TryParse(strBaseName.Substring(nUnderline + 1), out n))
            {
                n = 0;
                strBase = strBaseName;
            }
            else
            {
                strBase = strBaseName.Substring(0, nUnderline);
            }

            // shift-file
            n++;
            string strShift = strBase + "_" + n.ToString();
            if (strExt.Length > 0) strShift += "." + strExt;

            if (n <= m_nNumCyclicFiles)
            {
                ShiftLogFile(strShift);
                System.IO.File.Move(strFile, strShift);
            }
            else
            {
                System.IO.File.Delete(strFile);
            }
        }

    };  

    /// <summary>
    /// Holds the logging options and the sinks; the file and event-log listeners created here are
    /// added to Trace.Listeners and stay registered for the process.
    /// </summary>
    public class Logger
    {

        // options
        private string LOGFILE;
        private string EVENTLOGNAME;
        private uint m_numCyclicFiles;           
        private uint m_maxFileSize;
        /// <summary>
        /// Highest TraceLevel value still logged, compared as an int.
        /// </summary>
        private int m_TraceLevelSwitch;
        private bool m_LogToFileSwitch;         // log to file
        private bool m_LogToEventlogSwitch;     // log to event-log
        /// <summary>
        /// Messages whose level value is at or below this setting also get a stack trace of the
        /// logging call.
        /// </summary>
        private int m_TraceStackLevelSwitch;    // additionally writes stack-trace for error, and maybe for warning
        private bool m_LogToConsole;            // write also to the console

        // log to file
        private MyTextWriterTraceListener m_TextTracer = null;

        // log to event log
        private EventLogTraceListener m_EventlogTracer = null;

        // event message handler to send messages back to the calling thread (if desired)
        public delegate void EventMsgHandler(string msg);
        public event EventMsgHandler EventMsg;

        public int LogLevel
        {
            set
            {
                m_TraceLevelSwitch = value;
            }
            get
            {
                return m_TraceLevelSwitch;
            }
        }

        /// <summary>
        /// Setting this for the first time creates the directory and the file listener, whatever
        /// the value; later sets only toggle the existing listener. If creation fails, the switch
        /// is reset to false and the exception text goes to Trace.
        /// </summary>
        public bool LogToFile
        {
            get
            {
                return m_LogToFileSwitch;
            }
            set
            {
                m_LogToFileSwitch = value;

                // create the text tracer
                if (m_TextTracer == null)
                {
                    try
                    {
                        string dir = Path.GetDirectoryName(LOGFILE);
                        if (dir.Length > 0) Directory.CreateDirectory(dir);
                        m_TextTracer = new MyTextWriterTraceListener(
                            LOGFILE, m_numCyclicFiles, m_maxFileSize);

                        Trace.Listeners.Add(m_TextTracer);
                        m_TextTracer.LogToFile = m_LogToFileSwitch;
                    }
                    catch (Exception e)
                    {
                        // write debug-info
                        Trace.Write(e.ToString());

                        // no more logging to file
                        m_LogToFileSwitch = false;
                    }
                }
                else // already initiated 
                {
                    m_TextTracer.LogToFile = m_LogToFileSwitch;
                }
            }
        }

        // constructor
        public Logger(string LogFile, uint NumCyclicFiles, uint maxFileSize, string EventLogName,
            int TraceLevel, bool LogToFile, bool LogToEventLog, bool LogToConsole, 
            int TraceStackLevel)
        {
            // save params
            LOGFILE = LogFile;
            EVENTLOGNAME = EventLogName;
            m_numCyclicFiles = NumCyclicFiles;
            m_maxFileSize = maxFileSize;
            m_TraceLevelSwitch = TraceLevel;
            m_LogToFileSwitch = LogToFile;
            m_LogToEventlogSwitch = LogToEventLog;
            m_TraceStackLevelSwitch = TraceStackLevel;
            m_LogToConsole = LogToConsole;

            // create the text tracer
            if (m_LogToFileSwitch)
            {
                // Same creation as in the LogToFile setter: the directory is created if missing,
                // and on failure file logging is switched off rather than the constructor
                // throwing.
                try
                {
                    string dir = Path.GetDirectoryName(LOGFILE);
                    if (dir.Length > 0) Directory.CreateDirectory(dir);
                    m_TextTracer = new MyTextWriterTraceListener(
                        LOGFILE, m_numCyclicFiles, m_maxFileSize);

                    Trace.Listeners.Add(m_TextTracer);
                    m_TextTracer.LogToFile = m_LogToFileSwitch;
                }
                catch (Exception e)
                {
                    // write debug-info
                    Trace.Write(e.ToString());

                    // no more logging to file
                    m_LogToFileSwitch = false;
                }
            }

            // setup event-log logging
            if (m_LogToEventlogSwitch)
            {
                // Created only when requested, and within Logger it is never removed or toggled
                // afterwards.
                m_EventlogTracer = new EventLogTraceListener(EVENTLOGNAME);
                Trace.Listeners.Add(m_EventlogTracer);
            }
        }
        /// <summary>
        /// Sockets registered through AddTelnetClient; each logged line is sent to all of them.
        /// </summary>
        private List<System.Net.Sockets.Socket> _telnetSockets = new List<System.Net.Sockets.Socket>();

        // writes a generic log
        public void Log(TraceLevel Level, string message)
        {
            // do we want to log this message?
            if (m_TraceLevelSwitch < (int)Level) return;

            // create output message
            string outmsg;
            // Messages above the configured level were dropped just above. TraceLevel runs Off 0,
            // Error 1, Warning 2, Info 3, Verbose 4, so a setting of 3 keeps errors, warnings and
            // info and drops verbose.
            string str;
            DateTime current;
            current = DateTime.Now;
            switch (Level)
            {
                case TraceLevel.Error: str = "(E)"; break;
                case TraceLevel.Info: str = "(I)"; break;
                case TraceLevel.Verbose: str = "(V)"; break;
                case TraceLevel.Warning: str = "(W)"; break;
                default: str = "(?)"; break;
            }
            // Pads milliseconds to three digits: 7 gives "0007" and keeps "007", while 123 gives
            // "000123" and keeps "123".
            string ms = "000" + current.Millisecond.ToString();
            ms = ms.Substring(ms.Length - 3);
            // The header is the level tag, short date, long time, a dot with the milliseconds,
            // then a colon, for example "(I) <date> <time>.007: ".
            string LOGHEADER = str + " " + current.ToShortDateString() + " " + current.ToLongTimeString() + "." + ms + ": ";
            outmsg = LOGHEADER;
            outmsg += message;
            outmsg += "\r\n";

            // send out text to tracer
            Trace.Write(outmsg);

            // Each socket's Send has its own try, so a client that went away does not keep the
            // sockets after it from this line; the error is not reported.
            try
            {
                // send out text to telnet clients
                if (_telnetSockets.Count > 0)
                {
                    // ASCII encoding turns characters outside that range into replacement bytes.
                    byte[] b = ASCIIEncoding.ASCII.GetBytes(outmsg);

                    foreach (Socket s in _telnetSockets)
                    {            
                        try { s.Send(b); } catch (Exception) { }
                    }
                }
            }
            catch (Exception ex)
            {
            }

            // write to console
            if (m_LogToConsole)
            {
                Console.Write(outmsg);
            }

            // send to message handler
            if (EventMsg != null) EventMsg(outmsg);

            // write out stack-trace?
            if (m_TraceStackLevelSwitch >= (int)Level)
            {
                // The stack trace goes to Trace listeners only, not to the sockets, the console or
                // EventMsg.
                Trace.Write(TraceStack());
            }

            // clear buffers
            Trace.Flush();
        }

        // log an exception
        public void Log(TraceLevel Level, Exception ex)
        {
            string str;
            // ex.ToString already contains the stack trace; the explicit one is appended again
            // when the stack level allows, and the combined text then goes through the level check
            // in Log.
            str = "Exception message : " + ex.ToString();
            if (m_TraceStackLevelSwitch >= (int)Level)
            {
                str += "\nexception stack : " + ex.StackTrace;
            }
            Log(Level, str);
        }

        // log an exception with message
        public void Log(TraceLevel Level, Exception ex, string message)
        {
            string str;
            str = "message : " + message + "\nException message : " + ex.ToString();
            if (m_TraceStackLevelSwitch >= (int)Level)
            {
                str += "\nexception stack : " + ex.StackTrace;
            }
            Log(Level, str);
        }

        /// <summary>
        /// Builds one line per frame of the current call stack, starting with TraceStack itself,
        /// listing file name, line number, method name and parameter types and names. File and line
        /// come out empty and 0 where no symbol information is available.
        /// </summary>
        public string TraceStack()
        {
            StringBuilder sbulder = new StringBuilder();

            // building stack trace
            StackTrace stackTrace = new StackTrace(true);   //raise the file line info
            int frameCount = stackTrace.FrameCount;
            for (int i = 0; i < frameCount; i++)
            {
                //stack frame line
                StringBuilder sbuilderLine = new StringBuilder();
                StackFrame stackFrame = stackTrace.GetFrame(i);
                int fileLineNumber = stackFrame.GetFileLineNumber(); //line number 
                string filename = stackFrame.GetFileName(); // file name 
                System.Reflection.MethodBase method = stackFrame.GetMethod();
                string methodName = method.Name; //method name 
                System.Reflection.ParameterInfo[] prms = method.GetParameters(); //params
                sbulder.AppendFormat("\t{0} - line {1}, {2}", filename, fileLineNumber, methodName);
                if (prms.Length <= 0) sbulder.Append("()\r\n");
                else
                {
                    sbulder.Append("(");
                    for (int k = 0; k < prms.Length; k++)
                    {
                        Type tp = prms[k].ParameterType;
                        sbulder.AppendFormat("{0} {1}", tp.ToString(), prms[k].Name);
                        if (k < prms.Length - 1)
                            sbulder.Append(",");
                    }
                    sbulder.Append(")\r\n");
                }
            }

            return sbulder.ToString();
        }
        /// <summary>
        /// No duplicate check: a socket added twice receives each line twice.
        /// </summary>
        public void AddTelnetClient(Socket socket)
        {
            _telnetSockets.Add(socket);
        }
        /// <summary>
        /// Removal only takes the socket off the list; the socket itself is not closed.
        /// </summary>
        public void RemoveTelnetClient(Socket socket)
        {
            try
            {
                _telnetSockets.Remove(socket);
            }
            catch (Exception ex)
            {
            }
        }
    }
}
