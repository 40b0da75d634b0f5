using System;

namespace HWTCLib
{
    /// <summary>
    /// HWTC Command
    /// </summary>
    public class HWTCCommand
    {
        #region Properties
        private HWTCCommandType _commandType;

        /// <summary>
        /// Gets or sets the commandtype.
        /// </summary>
        public HWTCCommandType CommandType
        {
            get { return _commandType; }
            set { _commandType = value; }
        }

        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        public byte[] Data
        {
            get { return _data; }
            set
            {
                // Every command carries exactly four data bytes; a null value throws
                // NullReferenceException here, before the length check.
                if (value.Length != 4)
                    throw new ArgumentException("Array must have length of 4.");
                _data = value;
            }
        }
        /// <summary>
        /// Defaults to four zero bytes, so a command built with only a type still has a valid
        /// payload.
        /// </summary>
        private byte[] _data = new byte[4];
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="HWTCCommand"/> class.
        /// </summary>
        public HWTCCommand() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="HWTCCommand"/> class.
        /// </summary>
        /// <param name="cmdType">Type of the CMD.</param>
        public HWTCCommand(HWTCCommandType cmdType)
        {
            CommandType = cmdType;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HWTCCommand"/> class.
        /// </summary>
        /// <param name="cmdType">Type of the CMD.</param>
        /// <param name="data">The data.</param>
        public HWTCCommand(HWTCCommandType cmdType, byte[] data)
        {
            CommandType = cmdType;
            Data = data;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HWTCCommand"/> class.
        /// </summary>
        /// <param name="cmdType">Type of the CMD.</param>
        /// <param name="value">The value.</param>
        public HWTCCommand(HWTCCommandType cmdType, int value)
            : this(cmdType)
        {
            SetInt32(value);
        }
        #endregion

        #region Methods
        #region getandset
        /// <summary>
        /// Gets the int32.
        /// </summary>
        public int GetInt32()
        {
            // Bytes are big-endian, most significant first. A first byte of 0x80 or more shifts
            // into the sign bit, so { 0xFF, 0xFF, 0xFF, 0xFF } reads back as -1.
            return (_data[0] << 24) + (_data[1] << 16) + (_data[2] << 8) + (_data[3]);
        }

        /// <summary>
        /// Sets the int32.
        /// </summary>
        /// <param name="value">The value.</param>
        public void SetInt32(int value)
        {
            // Writes big-endian, matching GetInt32; negative values round-trip through two's
            // complement, so -1 becomes { 0xFF, 0xFF, 0xFF, 0xFF }.
            _data = new byte[4]{
                                (byte)((value & 0xFF000000)>>24),
                                (byte)((value & 0x00FF0000)>>16),
                                (byte)((value & 0x0000FF00)>>8),
                                (byte)((value & 0x000000FF)>>0)
                            };
        }

        /// <summary>
        /// Gets the double.
        /// </summary>
        public double GetDouble()
        {
            int value = (_data[0] << 24) + (_data[1] << 16) + (_data[2] << 8) + (_data[3]);
            // The wire value is hundredths, so 2150 reads as 21.5; the division is done in double
            // before rounding to two places.
            return Math.Round((double)value / 100, 2);
        }

        /// <summary>
        /// Sets the double.
        /// </summary>
        /// <param name="value">The value.</param>
        public void SetDouble(double value)
        {
            // Scales to hundredths before packing, so 55.25 is sent as 5525. The product is rounded
            // again before the cast, since 4.35 * 100 is 434.99999...; values beyond about ±21.4
            // million overflow the int.
            var c = (int)Math.Round(Math.Round(value, 2) * 100);
            _data = new byte[4]{
                                (byte)((c & 0xFF000000)>>24),
                                (byte)((c & 0x00FF0000)>>16),
                                (byte)((c & 0x0000FF00)>>8),
                                (byte)((c & 0x000000FF)>>0)
                            };
        }

        /// <summary>
        /// Gets the bool.
        /// </summary>
        public bool GetBool()
        {
            // Only the first byte counts: any nonzero value there reads true, and the other three
            // bytes are ignored.
            return _data[0] >= 1;
        }

        /// <summary>
        /// Sets the bool.
        /// </summary>
        /// <param name="value">if set to <c>true</c> [value].</param>
        public void SetBool(bool value)
        {
            // True is sent as { 1, 0, 0, 0 }, which GetBool reads back from the first byte.
            _data = new byte[4] { value ? (byte)1 : (byte)0, 0, 0, 0 };
        }
        #endregion

        #region create
        /// <summary>
        /// Creates the specified command type.
        /// </summary>
        /// <param name="commandType">Type of the command.</param>
        /// <param name="data">The data.</param>
        public static HWTCCommand Create(HWTCCommandType commandType, byte[] data)
        {
            // Goes through the Data setter, so a payload of any length other than four throws
            // ArgumentException.
            return new HWTCCommand(commandType)
                       {
                           Data = data
                       };
        }
        /// <summary>
        /// Creates the specified command type.
        /// </summary>
        /// <param name="commandType">Type of the command.</param>
        /// <param name="value">The value.</param>
        public static HWTCCommand Create(HWTCCommandType commandType, int value)
        {
            var c = new HWTCCommand(commandType);
            c.SetInt32(value);
            return c;
        }
        /// <summary>
        /// Creates the specified command type.
        /// </summary>
        /// <param name="commandType">Type of the command.</param>
        /// <param name="value">if set to <c>true</c> [value].</param>
        public static HWTCCommand Create(HWTCCommandType commandType, bool value)
        {
            var c = new HWTCCommand(commandType);
            c.SetBool(value);
            return c;
        }
        /// <summary>
        /// Creates the specified command type.
        /// </summary>
        /// <param name="commandType">Type of the command.</param>
        /// <param name="value">The value.</param>
        public static HWTCCommand Create(HWTCCommandType commandType, double value)
        {
            var c = new HWTCCommand(commandType);
            c.SetDouble(value);
            return c;
        }

        #region commands

        /// <summary>
        /// Create special command to set Setpoint
        /// </summary>
        /// <param name="setpoint">Setpoint in degrees Celcium.</param>
        public static HWTCCommand CreateCommand_SetPoint(double setpoint)
        {
            return Create(HWTCCommandType.SETPOINT, setpoint);
        }
        public static HWTCCommand CreateCommand_SetWarmupBoost(double warmupboost)
        {
            return Create(HWTCCommandType.WARMUPBOOST, warmupboost);
        }
        /// <summary>
        /// Creates the command_ set pressure.
        /// </summary>
        /// <param name="PressureMode">if set to <c>true</c> [pressure mode].</param>
        /// <param name="pressure">The pressure.</param>
        public static HWTCCommand CreateCommand_SetPressure(bool PressureMode, double pressure)
        {
            if (PressureMode == false)
            {
                // With pressure mode off, all bytes are 0xFF, which is the same pattern GetInt32
                // reads as -1, rather than a scaled pressure.
                return Create(HWTCCommandType.PRESSURE, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
            }
            else
                return Create(HWTCCommandType.PRESSURE, pressure);
        }
        
        /// <summary>
        /// Creates the command_ set legionella.
        /// </summary>
        /// <param name="EcoMode">The eco mode.</param>
        public static HWTCCommand CreateCommand_SetLegionella(HWTCParam.EcoModeEnum EcoMode)
        {
            // The enum value is sent in the first byte only, so only its low eight bits reach the
            // device.
            return Create(HWTCCommandType.LEGIONELLA, new byte[] { (byte)EcoMode, 0, 0, 0 });
        }

        /// <summary>
        /// Creates the command_ clear counters.
        /// </summary>
        public static HWTCCommand CreateCommand_ClearCounters()
        {
            // Clear counters carries the all-0xFF payload instead of a value.
            return Create(HWTCCommandType.CLEARCOUNTERS, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
        }

        /// <summary>
        /// Creates the command_ store.
        /// </summary>
        public static HWTCCommand CreateCommand_Store()
        {
            // Store sends the default four zero bytes.
            return new HWTCCommand(HWTCCommandType.STORE);
        }

        /// <summary>
        /// Creates the command_ get param.
        /// </summary>
        public static HWTCCommand CreateCommand_GetParam()
        {
            return new HWTCCommand(HWTCCommandType.GETPARAM);
        }

        /// <summary>
        /// Indexed by sandbox parameter number; its order must stay 0 to 8 to match the command
        /// names.
        /// </summary>
        public static readonly HWTCCommandType[] SANDBOX_SETPARAMS = new HWTCCommandType[] {
            HWTCCommandType.SETSANDBOXPARAM0,
            HWTCCommandType.SETSANDBOXPARAM1,
            HWTCCommandType.SETSANDBOXPARAM2,
            HWTCCommandType.SETSANDBOXPARAM3,
            HWTCCommandType.SETSANDBOXPARAM4,
            HWTCCommandType.SETSANDBOXPARAM5,
            HWTCCommandType.SETSANDBOXPARAM6,
            HWTCCommandType.SETSANDBOXPARAM7,
            HWTCCommandType.SETSANDBOXPARAM8
        };
        

        public static HWTCCommand CreateCommand_SandboxSetParam(int number, double param_value)
        {
            // Number must be 0 to 8, or the array lookup throws IndexOutOfRangeException.
            return Create(SANDBOX_SETPARAMS[number], param_value);
        }

        public static HWTCCommand CreateCommand_SandboxRestart()
        {
            return new HWTCCommand(HWTCCommandType.SETSANDBOXRESTART);
        }
        public static HWTCCommand CreateCommand_Shutoff(bool bValue)
        {
            // The flag is sent as 1 or 0 in the first data byte.
            return Create(HWTCCommandType.SETPREPAYSHUTOFF, bValue);
        }
        
        public static HWTCCommand CreateCommand_CHCtrl(bool bValue)
        {
            return Create(HWTCCommandType.SETCENTRALHEATINGCONTROL, bValue);
        }
        /// <summary>
        /// Creates the command_ set DHRETURNLIMIT.
        /// </summary>
        /// <param name="dhreturnlimit">DHRETURNLIMIT in degrees Celcium.</param>
        public static HWTCCommand CreateCommand_SetDHReturnLimit(double dhreturnlimit)
        {
            return Create(HWTCCommandType.DHRETURNLIMIT, dhreturnlimit);
        }

        /// <summary>
        /// Creates the command_ set HESUPPLY.
        /// </summary>
        /// <param name="hesupply">Heat exchanger supply setpoint in degrees Celcium.</param>
        public static HWTCCommand CreateCommand_SetHESupply(double hesupply)
        {
            return Create(HWTCCommandType.HESUPPLY, hesupply);
        }
        /// <summary>
        /// Creates the command_ set pump timeout.
        /// </summary>
        /// <param name="pumptimeout">The pumptimeout.</param>
        public static HWTCCommand CreateCommand_SetPumpTimeout(int pumptimeout)
        {
            // Sent as a plain integer, not scaled to hundredths like the double setters.
            return Create(HWTCCommandType.SETPUMPTIMEOUT, pumptimeout);
        }
        /// <summary>
        /// Creates the command_ set eco heat time.
        /// </summary>
        /// <param name="durationMIN">The duration MIN.</param>
        public static HWTCCommand CreateCommand_SetEcoHeatTime(int durationMIN)
        {
            // Sent as a plain integer of minutes, unscaled.
            return Create(HWTCCommandType.SETDHWEXCHANGERECOHEAT_TIME, durationMIN);
        }

        /// <summary>
        /// Creates the command_ set eco heat temperature.
        /// </summary>
        /// <param name="temperature">The temperature.</param>
        public static HWTCCommand CreateCommand_SetEcoHeatTemperature(double temperature)
        {
            return Create(HWTCCommandType.SETDHWEXCHANGERECOHEAT_TEMPERATURE, temperature);
        }
        // Anti-Legionella mode
        public static HWTCCommand CreateCommand_SetAntiLegionella(bool yesno)
        {
            return Create(HWTCCommandType.SETDHWEXCHANGERANTILEGIONELLA, yesno);
        }
        // HE protection during nigth, in Danfoss Eco Basic mode
        public static HWTCCommand CreateCommand_SetHEProtectionMode(bool mode)
        {
            return Create(HWTCCommandType.SETHEPROTECTIONMODE, mode);
        }
        public static HWTCCommand CreateCommand_SetPumpProtection(bool enable)
        {
            return Create(HWTCCommandType.SETPUMPPROTECTION, enable);
        }
        public static HWTCCommand CreateCommand_SetHeaterCurveK(double kvalue)
        {
            return Create(HWTCCommandType.SETHEATERCURVE_K, kvalue);
        }
        public static HWTCCommand CreateCommand_SetHeaterCurveOffset(double offset)
        {
            return Create(HWTCCommandType.SETHEATERCURVE_OFFSET, offset);
        }
        public static HWTCCommand CreateCommand_SetOutsideTemperature(double temperature)
        {
            return Create(HWTCCommandType.SETOUTSIDETEMP, temperature);
        }
        #endregion
        #endregion
        #endregion
    }
}
