/*
 * Holds one parsed status sample from the controller, together with the extractors that turn text
 * lines into it. A line goes to an extractor whose Filter accepts it. HWTCLCDExtract strips a
 * leading "LCD," prefix. HWTCDataExtract cuts a "DAT" line into comma-separated fields and writes
 * each one, by its position, into an HWTCData instance. The copy constructor lets a caller
 * snapshot a sample, so the field list, the copy constructor and the positional switch must be
 * changed together.
 */
using System;
using System.Text.RegularExpressions;
using System.Globalization;
using System.IO.Ports;
using System.Collections.Generic;

namespace HWTCLib
{
    /// <summary>
    /// Every field is public with no validation; values keep their default of zero until an
    /// extraction writes them.
    /// </summary>
    public class HWTCData
    {
        public UInt32 htwc_seconds;
        public UInt32 hwtc_control_logic_state;
        public double hwtc_flow_TappingwaterFlow;
        public double hwtc_temperature_TappingwaterTemp;
        public double hwtc_temperature_DistrictHeatingTemp;
        public double hwtc_temperature_ColdWaterTemp;
        public UInt32 hwtc_TappingValve;
        public double hwtc_control_ffw_HeatExchangePercentage;
        public double hwtc_control_ffw_DistrictHeatingPressureDifferential;
        public double hwtc_control_FeedForward;
        public double hwtc_control_PID_I;
        public double hwtc_pressure_Value;
        public double hwtc_flow_DistrictHeatingFlow;
        public double hwtc_control_PID_P;
        public double hwtc_temperature_TappingwaterError;
        public double hwtc_control_SetPoint;
        public UInt32 hwtc_alarm_status;
        public double hwtc_temperature_DHReturnTemp;
        public double hwtc_flow_sensor2;
        public double hwtc_thermostat;
        public double hwtc_dorbelias_temperature; //"...,...,...," <=> fill with "*".
        public double hwtc_dorbelias_pressure;
        public double hwtc_dorbelias_flow;
        public UInt32 hwtc_valve24V_out;
        public UInt32 hwtc_CentralHeatingValve;
        public double hwtc_flow_CentralHeatingFlow;
        public double hwtc_temperature_OutdoorTemp;
        public double hwtc_centralheatingcontrol_setpoint;
        public HWTCData()
        {
        }

        /// <summary>
        /// Copies all 28 fields one by one; a field added to the class stays zero in copies unless
        /// it is added here too.
        /// </summary>
        public HWTCData(HWTCData src)
        {

            this.htwc_seconds = src.htwc_seconds;
            this.hwtc_control_logic_state = src.hwtc_control_logic_state;
            this.hwtc_flow_TappingwaterFlow = src.hwtc_flow_TappingwaterFlow;
            this.hwtc_temperature_TappingwaterTemp = src.hwtc_temperature_TappingwaterTemp;
            this.hwtc_temperature_DistrictHeatingTemp = src.hwtc_temperature_DistrictHeatingTemp;
            this.hwtc_temperature_ColdWaterTemp = src.hwtc_temperature_ColdWaterTemp;
            this.hwtc_TappingValve = src.hwtc_TappingValve;
            this.hwtc_control_ffw_HeatExchangePercentage = src.hwtc_control_ffw_HeatExchangePercentage;
            this.hwtc_control_ffw_DistrictHeatingPressureDifferential = src.hwtc_control_ffw_DistrictHeatingPressureDifferential;
            this.hwtc_control_FeedForward = src.hwtc_control_FeedForward;
            this.hwtc_control_PID_I = src.hwtc_control_PID_I;
            this.hwtc_pressure_Value = src.hwtc_pressure_Value;
            this.hwtc_flow_DistrictHeatingFlow = src.hwtc_flow_DistrictHeatingFlow;
            this.hwtc_control_PID_P = src.hwtc_control_PID_P;
            this.hwtc_temperature_TappingwaterError = src.hwtc_temperature_TappingwaterError;
            this.hwtc_control_SetPoint = src.hwtc_control_SetPoint;
            this.hwtc_alarm_status = src.hwtc_alarm_status;
            this.hwtc_temperature_DHReturnTemp = src.hwtc_temperature_DHReturnTemp;
            this.hwtc_flow_sensor2 = src.hwtc_flow_sensor2;
            this.hwtc_thermostat = src.hwtc_thermostat;
            this.hwtc_dorbelias_temperature = src.hwtc_dorbelias_temperature;
            this.hwtc_dorbelias_pressure = src.hwtc_dorbelias_pressure;
            this.hwtc_dorbelias_flow = src.hwtc_dorbelias_flow;
            this.hwtc_valve24V_out = src.hwtc_valve24V_out;
            this.hwtc_CentralHeatingValve = src.hwtc_CentralHeatingValve;
            this.hwtc_flow_CentralHeatingFlow = src.hwtc_flow_CentralHeatingFlow;
            this.hwtc_temperature_OutdoorTemp = src.hwtc_temperature_OutdoorTemp;
            this.hwtc_centralheatingcontrol_setpoint = src.hwtc_centralheatingcontrol_setpoint;
        }
    }

    class HWTCLCDExtract
    {
        public HWTCLCDExtract()
        {
        }

        /// <summary>
        /// Always returns true; message is the line without its leading "LCD," when present, else
        /// the whole line, so "LCD,Temp 55" gives "Temp 55".
        /// </summary>
        public bool Extract(string line, out string message)
        {
            string prefix = "LCD,";
            if (line.StartsWith(prefix))
                message = line.Remove(0, prefix.Length);
            else
                message = line;
            return true;
        }

        public bool Filter(string message)
        {

            // Only the first four characters are compared, so a message counts as LCD text only
            // when it begins with "LCD,".
            if (String.Compare("LCD,", 0, message, 0, 4) == 0) return true;
            else return false;
        }
    }

    class HWTCDataExtract
    {
        /// <summary>
        /// Built once per extractor so "." is always the decimal separator whatever the machine's
        /// culture; "55.25" parses as 55.25 even where the local separator is a comma.
        /// </summary>
        NumberFormatInfo provider = null;
        public HWTCDataExtract()
        {
            provider = new NumberFormatInfo();
            provider.NumberDecimalSeparator = ".";
            provider.NumberGroupSeparator = ",";
            provider.NumberGroupSizes = new int[] { 3 };
        }

        public bool Extract(string line,
            HWTCData data)
        {
            // The line must contain "DAT", as Filter checks; otherwise IndexOf returns -1 and
            // Substring throws outside the try below, so the exception reaches the caller instead
            // of a false result. Text before "DAT" is dropped.
            int pos = line.IndexOf("DAT");
            line = line.Substring(pos);

            // Each match is one field: a quoted value without its quotes, or a run of non-comma
            // characters; empty fields produce no match, so in "DAT,5,,7" the 7 lands at position
            // 2.
            MatchCollection matches = _regex.Matches(line);
            int cnt = 0;
            foreach (Match m in matches)
            {
                string value = null;
                try
                {
                    value = m.Groups["m"].Value;
                    // The match index picks the target field; positions past 27 are ignored, and a
                    // line with fewer fields leaves the remaining ones unchanged.
                    switch(cnt)
                    {
                        case 0:
                            // index 0 contains "DAT"
                            break;
                        case 1:
                            // Integer fields parse with the current culture and are cast to
                            // UInt32, so a negative value such as -1 becomes 4294967295 under the
                            // default unchecked conversion.
                            data.htwc_seconds = (UInt32)Convert.ToInt32(value);
                            break;
                        case 2:
                            data.hwtc_control_logic_state = (UInt32)Convert.ToInt32(value);
                            break;
                        case 3:
                            data.hwtc_flow_TappingwaterFlow = Convert.ToDouble(value, provider);
                            break;
                        case 4:
                            data.hwtc_temperature_TappingwaterTemp = Convert.ToDouble(value, provider);
                            break;
                        case 5:
                            data.hwtc_temperature_DistrictHeatingTemp = Convert.ToDouble(value, provider);
                            break;
                        case 6:
                            data.hwtc_temperature_ColdWaterTemp = Convert.ToDouble(value, provider);
                            break;
                        case 7:
                            data.hwtc_TappingValve = (UInt32)Convert.ToInt32(value);
                            break;
                        case 8:
                            data.hwtc_control_ffw_HeatExchangePercentage = Convert.ToDouble(value, provider);
                            // Position 8 fills both the heat-exchange percentage and the
                            // thermostat field with the same value.
                            data.hwtc_thermostat = Convert.ToDouble(value, provider);
                            break;
                        case 9:
                            data.hwtc_control_ffw_DistrictHeatingPressureDifferential = Convert.ToDouble(value, provider);
                            break;
                        case 10:
                            data.hwtc_control_FeedForward = Convert.ToDouble(value, provider);
                            break;
                        case 11:
                            data.hwtc_control_PID_I = Convert.ToDouble(value, provider);
                            break;
                        case 12:
                            data.hwtc_pressure_Value = Convert.ToDouble(value, provider);
                            break;
                        case 13:
                            data.hwtc_flow_DistrictHeatingFlow = Convert.ToDouble(value, provider);
                            break;
                        case 14:
                            data.hwtc_control_PID_P = Convert.ToDouble(value, provider);
                            break;
                        case 15:
                            data.hwtc_temperature_TappingwaterError = Convert.ToDouble(value, provider);
                            break;
                        case 16:
                            data.hwtc_control_SetPoint = Convert.ToDouble(value, provider);
                            break;
                        case 17:
                            data.hwtc_alarm_status = (UInt32)Convert.ToInt32(value);
                            break;
                        case 18:
                            data.hwtc_temperature_DHReturnTemp = Convert.ToDouble(value, provider);
                            break;
                        case 19:
                            data.hwtc_flow_sensor2 = Convert.ToDouble(value, provider);
                            break;
                        case 20:
                            // A "*" placeholder marks a missing sensor value, which stays 0.
                            if (value != "*")
                                data.hwtc_dorbelias_temperature = Convert.ToDouble(value, provider);
                            break;
                        case 21:
                            if (value != "*")
                                data.hwtc_dorbelias_pressure = Convert.ToDouble(value, provider);
                            break;
                        case 22:
                            if (value != "*")
                                data.hwtc_dorbelias_flow = Convert.ToDouble(value, provider);
                            break;
                        case 23:
                            data.hwtc_valve24V_out = (UInt32)Convert.ToInt32(value);
                            break;
                        case 24:
                            data.hwtc_CentralHeatingValve = (UInt32)Convert.ToInt32(value);
                            break;
                        case 25:
                            data.hwtc_flow_CentralHeatingFlow = Convert.ToDouble(value, provider);
                            break;
                        case 26:
                            data.hwtc_temperature_OutdoorTemp = Convert.ToDouble(value, provider);
                            break;
                        case 27:
                            data.hwtc_centralheatingcontrol_setpoint = Convert.ToDouble(value, provider);
                            break;
                    }
                }
                catch (Exception)
                {
                    // Fields before the failing one have already been written, so a false result
                    // can leave data partly updated from this line.
                    return false;
                }
                cnt++;
            }
            return true;
        }

        public bool Filter(string message)
        {
            // Accepts a message with "DAT" anywhere in it as an ordinal match, not only at the
            // start, which is why Extract searches for the token.
            if (StringUtils.Contains(message, "DAT", StringComparison.Ordinal)) return true;
            else return false;
        }
        /// <summary>
        /// Shared by all instances and compiled once; the quoted alternative is tried first, so a
        /// quoted field that contains commas stays one value.
        /// </summary>
        private static Regex _regex =
                new Regex(@"(?:\""(?<m>[^\""]*)\"")|(?<m>[^,]+)", RegexOptions.Compiled | RegexOptions.Singleline);
    }
}
