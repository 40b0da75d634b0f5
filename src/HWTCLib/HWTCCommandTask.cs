using System;
using System.Threading;

namespace HWTCLib
{
    /// <summary>
    /// One command sent through a Worker. It runs until the caller finishes or cancels it; with a
    /// timeout, a task still running when it passes sends the command again, up to retries times,
    /// and then ends in Error. TimeSpan.Zero means no timeout.
    /// </summary>
    public class HWTCCommandTask
    {
        public enum TaskState
        {
            None,
            Running,
            Finished,
            Error,
            Cancelled
        }

        private Worker _worker;
        private TimeSpan _timeout;
        private int _retries;
        private int _sent = 0;
        private Timer _timer = null;
        private readonly object _lock = new object();

        public HWTCCommand Command { get; private set; }

        public TaskState State { get; private set; }

        public HWTCCommandTask(Worker worker, HWTCCommand command, TimeSpan timeout, int retries = 0)
        {
            _worker = worker;
            Command = command;
            _timeout = timeout;
            _retries = retries;
            State = TaskState.None;
        }

        public void Start()
        {
            lock (_lock)
            {
                State = TaskState.Running;
                _worker.SendCommand(Command);
                if (_timeout != TimeSpan.Zero)
                    _timer = new Timer(OnTimeout, null, _timeout, _timeout);
            }
        }

        public void Finish()
        {
            End(TaskState.Finished);
        }

        public void Cancel()
        {
            End(TaskState.Cancelled);
        }

        private void OnTimeout(object state)
        {
            lock (_lock)
            {
                if (State != TaskState.Running)
                    return;
                if (_sent < _retries)
                {
                    _sent++;
                    _worker.SendCommand(Command);
                }
                else
                    End(TaskState.Error);
            }
        }

        private void End(TaskState state)
        {
            lock (_lock)
            {
                if (State != TaskState.Running)
                    return;
                State = state;
                if (_timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }
    }

    public static class DoubleExtensions
    {
        /// <summary>
        /// Settings travel to the device as 4-byte values, so two doubles are equal when they are
        /// equal as floats.
        /// </summary>
        public static bool HSFEquals(this double a, double b)
        {
            return (float)a == (float)b;
        }
    }
}
