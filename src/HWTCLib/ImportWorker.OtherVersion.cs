/*
 * Runs one file import on the calling thread by creating a fresh HWTCWorkingSet, passing on its
 * logging and progress events, and reporting the outcome through OnImportFinished. On success the
 * finish event carries the working set's queue of records and its statistics; on failure both are
 * null. RequestStop forwards a stop request to the working set that DoWork created, and Dispose
 * releases it.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;

using LoggerLib;

namespace HWTCLib
{
    /// <summary>
    /// Summary description for ImportWorker.
    /// </summary>
    public class ImportWorker : IDisposable
    {
        public delegate void ProgressBarUpdateHandler(object sender, ProgressBarEventArgs e);
        public delegate void ImportFinishedHandler(object sender, ProgressBarEventArgs e);

        public event ProgressBarUpdateHandler OnProgressBarUpdate;
        public event ImportFinishedHandler OnImportFinished;
        public event LoggerLib.OnLogging Logging;

        private string _FileName;
        public string Filename
        {
            get { return _FileName; }
            set { _FileName = value; }
        }

        public void DoWork()
        {
            _WorkingSet = new HWTCWorkingSet();
            // Adds the subscribers present at this moment; handlers attached to Logging after this
            // call are not forwarded.
            _WorkingSet.Logging += Logging;
            if (null != OnProgressBarUpdate)
                _WorkingSet.OnProgressBarUpdate += new HWTCWorkingSet.ProgressBarUpdateHandler(this.OnProgressBarUpdate);

            if (_WorkingSet.Import(Filename))
            {
                if (null != OnImportFinished)
                {
                    ProgressBarEventArgs e = new ProgressBarEventArgs(0, 0);
                    // Hands over the working set's own queue and statistics objects, not copies.
                    e.Q = _WorkingSet.getResults();
                    e.Stats = _WorkingSet.Stats;
                    OnImportFinished(this, e);
                }
            }
            else
            {
                if (null != OnImportFinished)
                {
                    // Size and progress are 0 in both finish events; only Q and Stats carry
                    // information.
                    ProgressBarEventArgs e = new ProgressBarEventArgs(0, 0);
                    e.Q = null;
                    e.Stats = null;
                    OnImportFinished(this, e);
                }
            }
            Log(TraceLevel.Info, "worker thread: terminated gracefully.");
        }
        /// <summary>
        /// Needs DoWork to have created _WorkingSet first; before that the call dereferences null.
        /// </summary>
        public void RequestStop()
        {
            Log(TraceLevel.Info, "worker thread: request stop...");
            _WorkingSet.RequestStop();
        }
        private HWTCWorkingSet _WorkingSet = null;

        private bool _Disposed;
        private bool IsDisposed
        {
            get { return _Disposed; }
            set { _Disposed = value; }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool isDisposing)
        {
            try
            {
                if (!IsDisposed)
                {
                    if (isDisposing)
                    {
                        if (_WorkingSet != null)
                        {
                            _WorkingSet.Dispose();
                            _WorkingSet = null;
                        }
                    }
                }
            }
            finally
            {
                IsDisposed = true;
            }
        }

        /// <summary>
        /// Always passes the text through string.Format, so literal braces in a message must be
        /// doubled even when there are no args.
        /// </summary>
        private void Log(TraceLevel Level, Object messageObj, params Object[] args)
        {
           String formatStr = messageObj.ToString(); 
           String messageStr = string.Format(formatStr, args);

            if (null != Logging)
                Logging(Level, messageStr);
            else
                Trace.WriteLine(messageStr);
        }

    }
}
