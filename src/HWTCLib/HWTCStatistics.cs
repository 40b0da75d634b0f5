/*
 * HWTCStat carries summary counters for a run. HWTCStatExtract fills one from a comma-separated
 * STAT record by field position, the same way HWTCParamExtract handles PARAM lines. Positions 1 to
 * 5 hold the scalar values, positions 6 to 18 fill the thirteen alarm counters, and later fields
 * are ignored.
 */
using System;
namespace HWTCLib
{
	/// <summary>
	/// Summary description for HWTCStatistics.
	/// </summary>
	public class HWTCStat
	{
		public const int ALARM_COUNT = 13;

		public uint htwc_seconds;
		public double hwtc_TotalTapped;
		public uint hwtc_TapCounter;
		public uint hwtc_TimeInCurrentState;
		public uint hwtc_ErrorCounter;
		/// <summary>
		/// Each instance gets its own array, so the copy constructor copies values instead of
		/// sharing the source array.
		/// </summary>
		public uint[] hwtc_Counters = new uint[HWTCStat.ALARM_COUNT];

		public HWTCStat()
		{
			/* 
			 * Intentionally left blank
			 */
		}

		/// <summary>
		/// Reads exactly ALARM_COUNT entries from src.hwtc_Counters, which must hold at least that
		/// many.
		/// </summary>
		public HWTCStat(HWTCStat src)
		{
			htwc_seconds = src.htwc_seconds;
			hwtc_TotalTapped = src.hwtc_TotalTapped;
			hwtc_TapCounter = src.hwtc_TapCounter;
			hwtc_TimeInCurrentState = src.hwtc_TimeInCurrentState;
			hwtc_ErrorCounter = src.hwtc_ErrorCounter;
            for (int i = 0; i < HWTCStat.ALARM_COUNT; ++i)                
            {
                hwtc_Counters[i]  = src.hwtc_Counters[i];
            }
		}
	}

	class HWTCStatExtract
	{
		public HWTCStatExtract()
		{
			provider = new System.Globalization.NumberFormatInfo();
			provider.NumberDecimalSeparator = ".";
			provider.NumberGroupSeparator = ",";
			provider.NumberGroupSizes = new int[] { 3 };
		}

		public bool Extract(string line, HWTCStat data)
		{
			// Without a STAT token IndexOf gives -1 and Substring throws before any parsing, so
			// call Filter first.
			int stat_line_begin = line.IndexOf("STAT");
			line = line.Substring(stat_line_begin);
			
			System.Text.RegularExpressions.MatchCollection matches = _regex.Matches(line);


			int i = 0;
			foreach (System.Text.RegularExpressions.Match match in matches)
			{
				try
				{
					string groupvalue = match.Groups["m"].Value;

					switch (i)
					{
						case 0:
							break;
						case 1:
							// The value is parsed as an Int32 and then cast. Values above
							// int.MaxValue therefore fail and return false, and negative text
							// wraps to a large uint.
							data.htwc_seconds = (uint)Convert.ToInt32(groupvalue);
							break;
						case 2:
							data.hwtc_TotalTapped = System.Convert.ToDouble(groupvalue, provider);
							break;
						case 3:
							data.hwtc_TapCounter = (uint)Convert.ToInt32(groupvalue);
							break;
						case 4:
							data.hwtc_TimeInCurrentState = (uint)Convert.ToInt32(groupvalue);
							break;
						case 5:
							data.hwtc_ErrorCounter = (uint)Convert.ToInt32(groupvalue);
							break;
						default:
							// Match 6 fills hwtc_Counters[0] and match 18 fills hwtc_Counters[12];
							// for example, with i = 9 the value goes to index 3.
							if (i >= 6 && i < (6 + HWTCStat.ALARM_COUNT))
							{
								data.hwtc_Counters[i - 6] = (uint)Convert.ToInt32(groupvalue);
							}
							break;
					}
				}
				catch(Exception)
				{
					return false;
				}
				finally
				{
					// Runs even when the catch returns, and keeps i equal to the position of the
					// next match.
					i++;
				}
			}

			return true;
		}

		public bool Filter(string message)
		{								
			return message.Contains("STAT");
		}

		/// <summary>
		/// Static and compiled, so it is built once and shared by every extractor.
		/// </summary>
		private static readonly System.Text.RegularExpressions.Regex _regex = new System.Text.RegularExpressions.Regex("(?:\"(?<m>[^\"]*)\")|(?<m>[^,]+)", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.Compiled);

		private System.Globalization.NumberFormatInfo provider = null;
	}
}
