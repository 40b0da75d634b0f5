/*
 * Carries one connection-quality value to event handlers; the value is fixed at construction
 * because the property setter is private, so handlers can only read it.
 */
using System;

namespace HWTCLib
{
    public class ConnectionQualityEventArgs : EventArgs
    {
        public enum Quality
        {
            Good,
            Bad,
            NoData,
            WrongDevice,
            ConnectionError
        };

        private Quality quality;

        public Quality ConnectionQuality
        {
            get { return quality; }
            private set { quality = value; }
        }
        public ConnectionQualityEventArgs(Quality q)
        {
            ConnectionQuality = q;
        }
    }
}
