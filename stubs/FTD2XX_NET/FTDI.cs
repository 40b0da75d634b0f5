/*
 * STAND-IN for the FTDI D2XX .NET wrapper, which no registry serves and whose driver is not on
 * this machine. Only the members that HWTCLib.FTDIdetect calls are here. The cables it reports are
 * read from the environment variable FTDI_STANDIN_CABLES, one "serial=COMname" pair per cable,
 * separated by ';' (for example "FT12AB=COM7;FT34CD="). An empty COM name stands for a cable
 * that has no COM port assigned yet. When the variable is unset or empty, no cable is connected.
 */
using System;
using System.Collections.Generic;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS { FT_OK, FT_INVALID_HANDLE, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED, FT_OTHER_ERROR }
        public enum FT_DATA_BITS { FT_BITS_7 = 7, FT_BITS_8 = 8 }
        public enum FT_STOP_BITS { FT_STOP_BITS_1 = 0, FT_STOP_BITS_2 = 2 }
        public enum FT_PARITY { FT_PARITY_NONE = 0, FT_PARITY_ODD, FT_PARITY_EVEN }

        public class FT_DEVICE_INFO_NODE
        {
            public UInt32 Flags;
            public string Type;
            public UInt32 ID;
            public UInt32 LocId;
            public string SerialNumber;
            public string Description;
        }

        public const string CablesVariable = "FTDI_STANDIN_CABLES";

        private string[] _opened;

        /// <summary>Serial number and COM name of each cable named in the setting.</summary>
        private static List<string[]> Cables()
        {
            var cables = new List<string[]>();
            string setting = Environment.GetEnvironmentVariable(CablesVariable) ?? "";
            foreach (string entry in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = entry.Split(new[] { '=' }, 2);
                cables.Add(new[] { pair[0].Trim(), pair.Length > 1 ? pair[1].Trim() : "" });
            }
            return cables;
        }

        public FT_STATUS GetNumberOfDevices(ref UInt32 devcount)
        {
            devcount = (UInt32)Cables().Count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            List<string[]> cables = Cables();
            if (devicelist.Length < cables.Count)
                return FT_STATUS.FT_OTHER_ERROR;
            for (int i = 0; i < cables.Count; i++)
            {
                devicelist[i] = new FT_DEVICE_INFO_NODE
                {
                    Flags = 0,
                    Type = "FT232R",
                    ID = 0x04036001,
                    LocId = (UInt32)(i + 1),
                    SerialNumber = cables[i][0],
                    Description = "USB service cable"
                };
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            _opened = Cables().Find(c => c[0] == serialnumber);
            return _opened == null ? FT_STATUS.FT_DEVICE_NOT_FOUND : FT_STATUS.FT_OK;
        }

        public FT_STATUS GetCOMPort(out string ComPortName)
        {
            ComPortName = _opened == null ? "" : _opened[1];
            return _opened == null ? FT_STATUS.FT_DEVICE_NOT_OPENED : FT_STATUS.FT_OK;
        }

        public FT_STATUS SetBaudRate(UInt32 BaudRate)
        {
            return _opened == null ? FT_STATUS.FT_DEVICE_NOT_OPENED : FT_STATUS.FT_OK;
        }

        public FT_STATUS SetDataCharacteristics(FT_DATA_BITS DataBits, FT_STOP_BITS StopBits, FT_PARITY Parity)
        {
            return _opened == null ? FT_STATUS.FT_DEVICE_NOT_OPENED : FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            FT_STATUS status = _opened == null ? FT_STATUS.FT_DEVICE_NOT_OPENED : FT_STATUS.FT_OK;
            _opened = null;
            return status;
        }
    }
}
