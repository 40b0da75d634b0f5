/*
 * Holds a sync sample made of a command and four data bytes; the copy constructor copies the bytes
 * into a new array but shares the same command object with its source.
 */
using System;
using LoggerLib;

namespace HWTCLib
{
    public class HWTCSync
    {
        public HWTCCommand command;
        public byte[] data;

        public HWTCSync()
        {
            data = new byte[4];
        }

        public HWTCSync(HWTCSync src)
        {
            this.command = src.command;
            this.data = new byte[4];
            System.Array.Copy(src.data, this.data, 4);

        }
    }

    class HWTCSyncExtract
    {
        public HWTCSyncExtract()
        {
        }

        public bool Extract(string line,
                HWTCSync data)
        {
            return true;
        }

        public bool Filter(string message)
        {

            // Accepts any message containing "SYNC" as an ordinal substring.
            if (StringUtils.Contains(message, "SYNC", StringComparison.Ordinal)) return true;
            else return false;
        }
    }
}
