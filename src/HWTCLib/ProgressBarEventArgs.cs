/*
 * Carries progress and the final import result: size is the total, progress is the step since the
 * previous event, and Q and Stats are filled only in the finished event.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace HWTCLib
{
    public class ProgressBarEventArgs : EventArgs
    {
        public int size { get; set; }
        public int progress { get; set; }

        public Queue Q;
        public HWTCStat Stats;

        public ProgressBarEventArgs(int progressSize, int progressValue)
        {
            size = progressSize;
            progress = progressValue;
            Q = null;
            Stats = null;
        }

    }
}
