/*
 * Runs one import on a caller-supplied file name and reports back through events. DoWork builds a
 * fresh working set, forwards its log and progress events, and runs Import. It then raises
 * OnImportFinished once, with the queue and statistics on success, or with both set to null on
 * failure or stop.
 */
using System;
using System.Diagnostics;

namespace HWTCLib
{
    public class ImportWorker : IDisposable
    {
        /// <summary>
        /// Replaced by each DoWork call and released by Dispose.
        /// </summary>
        HWTCWorkingSet _WorkingSet;

        public string Filename { get; set; }

        public delegate void ProgressBarUpdateHandler(object sender, ProgressBarEventArgs e);
        public event ProgressBarUpdateHandler OnProgressBarUpdate;

        public delegate void ImportFinishedHandler(object sender, ProgressBarEventArgs e);
        public event ImportFinishedHandler OnImportFinished;

        public void DoWork()
        {
            _WorkingSet = new HWTCWorkingSet();
            // Both forwards capture the handlers subscribed at this moment, so handlers added
            // later to Logging or OnProgressBarUpdate are not reached by this import.
            _WorkingSet.Logging += Logging;
            if (OnProgressBarUpdate != null)
                _WorkingSet.OnProgressBarUpdate += new HWTCWorkingSet.ProgressBarUpdateHandler(OnProgressBarUpdate);

            // Import runs synchronously, so the finished event is raised on the thread that called
            // DoWork.
            if (_WorkingSet.Import(Filename))
            {
                if (OnImportFinished != null)
                {
                    ProgressBarEventArgs args = new ProgressBarEventArgs(0, 0);
                    args.Q = _WorkingSet.getResults();
                    args.Stats = _WorkingSet.Stats;

                    // Background thread should invoke the Load finished event.
                    OnImportFinished(this, args);
                }
            }
            else
            {
                // Inform that something went wrong...
                if (OnImportFinished != null)
                {
                    ProgressBarEventArgs args = new ProgressBarEventArgs(0, 0);
                    // Null Q and Stats are the only failure signal the finish handler receives.
                    args.Q = null;
                    args.Stats = null;

                    // Background thread should invoke the Load finished event.
                    OnImportFinished(this, args);
                }
            }

            Log(TraceLevel.Info, "worker thread: terminated gracefully.");
        }

        /// <summary>
        /// Needs DoWork to have created the working set first; before that, and after Dispose,
        /// _WorkingSet is null and the call throws.
        /// </summary>
        public void RequestStop()
        {
            Log(TraceLevel.Info, "worker thread: request stop...");
            _WorkingSet.RequestStop();

        }

        private bool IsDisposed { get; set; }

        public void Dispose()
        {
            Dispose(true);
            // Sopprime il thread Garbage, questo oggetto non ha più bisogno di essere chiuso  
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            try
            {
                if (!this.IsDisposed)
                {
                    if (isDisposing && _WorkingSet != null)
                    {
                        _WorkingSet.Dispose();
                        _WorkingSet = null;
                    }
                }
            }
            finally
            {
                IsDisposed = true;
            }
        }

        #region Logger
        public event LoggerLib.OnLogging Logging;

        // log a generic event
        private void Log(TraceLevel Level, object messageObj, params object[] args)
        {
            string message = messageObj.ToString();
            string LOG_MSG = string.Format(message, args);

            if (Logging != null)
                Logging(Level, LOG_MSG);
            else
                Trace.WriteLine(LOG_MSG);
        }
        #endregion


    }
}
