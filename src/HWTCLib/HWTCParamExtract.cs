/*
 * Parses a comma-separated PARAM record into an existing HWTCParam, assigning each field by its
 * position after the PARAM token. Filter is the cheap test to run before Extract, since Extract
 * assumes the token is present. Parsing is positional and partial: fields are written as they are
 * read, and a conversion failure stops at that field and returns false with earlier fields already
 * changed. Fields beyond the end of a short line keep their previous values.
 */
using System;
using System.Text.RegularExpressions;
using System.Globalization;

namespace HWTCLib
{
	/// <summary>
	/// Summary description for HWTCParamExtract.
	/// </summary>
	class HWTCParamExtract
	{
		public HWTCParamExtract()
		{

		}
		public bool Extract(string line, HWTCParam data)
		{
			// Extract needs the PARAM token: without it IndexOf returns -1 and Substring throws
			// outside the try, so the exception reaches the caller instead of a false result. Any
			// text before the token is dropped here.
			int param_line_begin = line.IndexOf("PARAM");
			line = line.Substring(param_line_begin);

			// Each match is either a double-quoted value, with the quotes removed and inner commas
			// kept, or a run of non-comma characters. Empty fields between adjacent commas produce
			// no match, so every later value shifts down one index.
			MatchCollection matches = Regex.Matches(line, "(?:\"(?<m>[^\"]*)\")|(?<m>[^,]+)");

			// Fixes '.' as the decimal separator so doubles parse the same under any current
			// culture; for example, "60.5" gives 60.5 even where the culture uses a comma.
			NumberFormatInfo provider = new NumberFormatInfo();
			provider.NumberDecimalSeparator = ".";
			provider.NumberGroupSeparator = ",";
			provider.NumberGroupSizes = new int[] { 3 };

			for (int i = 0; i < matches.Count; i++)
			{
				try
				{
					Match match = matches[i];
					switch (i)
					{
						// Match 0 is the PARAM token itself, along with anything up to the first
						// comma.
						case 0:
							break;
						case 1: 
							data.Version = match.Groups["m"].Value;
							break;
						case 2:
							data.SetPoint = System.Convert.ToDouble(match.Groups["m"].Value, provider);
							break;
						case 3:
							data.WarmupBoost = Convert.ToDouble(match.Groups["m"].Value, provider);
							break;
						case 4:
							// Negative input wraps to a large uint through the cast and falls to
							// the default, so "-1" gives ECO, the same as "7".
							switch ((uint)Convert.ToInt32(match.Groups["m"].Value))
							{
								case 0:
									data.EcoMode = HWTCParam.EcoModeEnum.ECO;
									break;
								case 1:
									data.EcoMode = HWTCParam.EcoModeEnum.COMFORT;
									break;
								case 2:
									data.EcoMode = HWTCParam.EcoModeEnum.CIRCULATION;
									break;
								default:
									data.EcoMode = HWTCParam.EcoModeEnum.ECO;
									break;
							}
							break;
						case 5:
							uint eco_control_data = (uint)Convert.ToInt32(match.Groups["m"].Value);

							if  (0 == eco_control_data)
								data.PressureMode = true;
							else
								data.PressureMode = false;
							break;
						case 6:
							data.Pressure = Convert.ToDouble(match.Groups["m"].Value, provider);
							break;
						case 7:
							data.CounterPowerUps = System.Convert.ToInt32(match.Groups["m"].Value);
							break;
						case 8:
							data.CounterErrors = System.Convert.ToInt32(match.Groups["m"].Value);
							break;
						case 9:
							data.CpuSerial = match.Groups["m"].Value;
							break;
                        case 10:
                            data.DHReturnLimit = System.Convert.ToDouble(match.Groups["m"].Value, provider);
                            break;
                        case 11:
                            data.HESupply = System.Convert.ToDouble(match.Groups["m"].Value, provider);
                            break;
                        case 12:
                            data.PumpTimeout = Convert.ToInt32(match.Groups["m"].Value);
                            break;
                        case 13:
                            uint heat_control_data = (uint)Convert.ToInt32(match.Groups["m"].Value);
                            if (0 == heat_control_data)
                                data.HEProtectionMode = false;
                            else
                                data.HEProtectionMode = true;
                            break;
                        // Indexes 14 to 16 follow the layout of the line, not the declaration
                        // order of the fields in HWTCParam.
                        case 14:
                            data.DHWExchangerEcoHeatTime = System.Convert.ToInt32(match.Groups["m"].Value);
                            break;
                        case 15:
                            data.DHWExchangerEcoHeatTemperature = System.Convert.ToDouble(match.Groups["m"].Value, provider);
                            break;
                        case 16:
                            data.DHWExchangerAntiLegionella = Convert.ToInt32(match.Groups["m"].Value);
                            break;
                        case 17:
                            data.CHHeaterCurveSlope = System.Convert.ToDouble(match.Groups["m"].Value, provider);
                            break;
                        case 18:
                            data.CHHeaterCurveDisplacement = System.Convert.ToDouble(match.Groups["m"].Value, provider);
                            break;
                        case 19:
                            uint pump_control_data = (uint)Convert.ToInt32(match.Groups["m"].Value);
                            if (0 == pump_control_data)
                                data.PumpProtection = false;
                            else
                                data.PumpProtection = true;
                            break;
                    }
				}
				catch(Exception)
				{
					// Catches FormatException and OverflowException from the conversions; fields
					// set by earlier iterations are not rolled back.
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// A case-sensitive substring test anywhere in the message; it does not check the field
		/// layout.
		/// </summary>
		public bool Filter(string message)
		{
			return message.Contains("PARAM");
		}
	}
}
