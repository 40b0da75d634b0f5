using System;
using System.Linq;

namespace HWTCLib
{
    /// <summary>
    /// whenever we receive a message on the USB port do we create one of these and pass it onto the parent application for it to handle
    /// </summary>
    public class HWTCDataEventArgs : EventArgs
    {
        HWTCData _hwtc_data;
        /// <summary>
        /// The setter is public, so any handler can replace the data that later handlers of the
        /// same event will see.
        /// </summary>
        public HWTCData hwtc_data
        {
            get { return _hwtc_data; }
            set { _hwtc_data = value; }
        }

        /// <summary>
        /// The data is stored as given, with no null check.
        /// </summary>
        public HWTCDataEventArgs(HWTCData data)
        {
            hwtc_data = data;
        }
    }

    /// <summary>
    /// whenever we receive one of the status messages from the HWTC
    /// </summary>
    public class HWTCStatEventArgs : EventArgs
    {
        HWTCStat _hwtc_stat;
        public HWTCStat hwtc_stat
        {
            get { return _hwtc_stat; }
            set { _hwtc_stat = value; }
        }

        public HWTCStatEventArgs(HWTCStat data)
        {
            hwtc_stat = data;
        }
    }

    /// <summary>
    /// whenever we receive a message regarding the parametes stored in teh DFPROM
    /// </summary>
    public class HWTCParamEventArgs : EventArgs
    {
        HWTCParam _hwtc_param;
        public HWTCParam hwtc_param
        {
            get { return _hwtc_param; }
            set { _hwtc_param = value; }
        }

        /// <summary>
        /// The parameterless constructor leaves hwtc_param null, so handlers must check for null
        /// before reading it.
        /// </summary>
        public HWTCParamEventArgs()
        {
            hwtc_param = null;
        }
        public HWTCParamEventArgs(HWTCParam data)
        {
            hwtc_param = data;
        }
    }

    public class HWTCSandEventArgs : EventArgs
    {
        HWTCSand _hwtc_sand;
        public HWTCSand hwtc_sand
        {
            get { return _hwtc_sand; }
            set { _hwtc_sand = value; }
        }

        /// <summary>
        /// Built without data, hwtc_sand stays null until the setter is used; handlers must allow
        /// for that.
        /// </summary>
        public HWTCSandEventArgs()
        {
            hwtc_sand = null;
        }
        public HWTCSandEventArgs(HWTCSand data)
        {
            hwtc_sand = data;
        }
    }

    public class HWTCRigEventArgs : EventArgs
    {
        HWTCRig _hwtc_rig;
        public HWTCRig hwtc_rig
        {
            get { return _hwtc_rig; }
            set { _hwtc_rig = value; }
        }

        /// <summary>
        /// Built without data, hwtc_rig stays null until the setter is used; handlers must allow
        /// for that.
        /// </summary>
        public HWTCRigEventArgs()
        {
            hwtc_rig = null;
        }
        public HWTCRigEventArgs(HWTCRig data)
        {
            hwtc_rig = data;
        }
    }

    /// <summary>
    /// enaming the connection quality
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public delegate void ConnectionQualityEventHandler(object sender, ConnectionQualityEventArgs e);

    /// <summary>
    /// Values are the numbers sent to the controller, so each member must keep its number; 16 is
    /// skipped and the list is not contiguous.
    /// </summary>
    public enum HWTCCommandType
    {
        SETPOINT = 9,
        LEGIONELLA=10,
        PRESSURE=11,
        WARMUPBOOST=12,
        STORE=13,
        GETPARAM=14,
        CLEARCOUNTERS=15,
        /// <summary>
        /// The sandbox setters are split across two ranges, 18 to 20 and 25 to 30, so adding a
        /// parameter means choosing an unused number rather than appending in name order.
        /// </summary>
        SETSANDBOXRESTART=17,
        SETSANDBOXPARAM0=18,
        SETSANDBOXPARAM1=19,
        SETSANDBOXPARAM2=20,
        DHRETURNLIMIT=21,
        HESUPPLY=22,        
        SETPUMPTIMEOUT=23,
        SETHEPROTECTIONMODE=24,
        SETSANDBOXPARAM3=25,
        SETSANDBOXPARAM4=26,
        SETSANDBOXPARAM5=27,
        SETSANDBOXPARAM6=28,
        SETSANDBOXPARAM7=29,
        SETSANDBOXPARAM8=30,
        SETOUTSIDETEMP=31,
        SETDHWEXCHANGERECOHEAT_TIME=32,
        SETDHWEXCHANGERECOHEAT_TEMPERATURE=33,
        SETDHWEXCHANGERANTILEGIONELLA=34,
        SETHEATERCURVE_K=35,
        SETHEATERCURVE_OFFSET=36,
        SETINDOORTEMP=37,
        SETCENTRALHEATINGCONTROL=38,
        SETPREPAYSHUTOFF=39,
        SETPUMPPROTECTION=40
    }

}
