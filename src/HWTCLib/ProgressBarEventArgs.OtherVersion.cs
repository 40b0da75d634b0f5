/*
 * Event data shared by progress and completion events. size and progress carry the total and an
 * increment, while Q and Stats stay null except in a successful completion event.
 */
using System;
using System.Collections;

namespace HWTCLib
{
    /// <summary>
    /// Summary description for ProgressBarEventArgs.
    /// </summary>
    public class ProgressBarEventArgs : System.EventArgs
    {
        public Queue Q;
        public HWTCStat Stats;

        private int _Size;

        public int size
        {
            get { return _Size; }
            set { _Size = value; }
        }

        private int _Progress;
        public int progress
        {
            get { return _Progress; }
            set { _Progress = value; }
        }

        /// <summary>
        /// In HWTCWorkingSet the total is twice the file size and the value is the number of
        /// characters read since the previous report.
        /// </summary>
        public ProgressBarEventArgs(int progressSize, int progressValue)
        {
            size = progressSize;
            progress = progressValue;
            Q = null;
            Stats = null;
        }
    }
}
