/*
 * Parses "RIG" lines into an HWTCRig sample of sixteen numeric readings. It uses the same
 * positional, comma-splitting scheme as the DAT extractor, but builds its regex and number format
 * on every call. Filter selects the lines, Extract fills the fields by match index, and the copy
 * constructor snapshots a sample.
 */
using System;
using System.Text.RegularExpressions;
using System.Globalization;

namespace HWTCLib
{
    /// <summary>
    /// All readings are doubles except s; fields keep their previous values when a line is short or
    /// a parse fails midway.
    /// </summary>
    public class HWTCRig
    {
        public UInt32 s;
        public double t11; //non-triggered flow count
        public double t12;
        public double t22; //auto count
        public double t21;
        public double t32; //auto count
        public double t31;
        public double q1;   // tap water temperature
        public double q2;   // hotwater return temperature
        public double q3;   // go temperature
        public double dp1;  // ingen måling her
        public double dp2;  // counterflow pressure difference
        public double dp3;
        public double p11;  // flow status
        public double p22;  // another flow stattus
        public double p31;

        public HWTCRig()
        {
        }

        /// <summary>
        /// Copies all sixteen fields, so a new field needs a line here as well.
        /// </summary>
        public HWTCRig(HWTCRig src)
        {
            this.s = src.s;
            this.q1 = src.q1;
            this.t11 = src.t11;
            this.t12 = src.t12;
            this.dp1 = src.dp1;
            this.p11 = src.p11;
            this.q2 = src.q2;
            this.t22 = src.t22;
            this.t21 = src.t21;
            this.dp2 = src.dp2;
            this.p22 = src.p22;
            this.q3 = src.q3;
            this.t32 = src.t32;
            this.t31 = src.t31;
            this.dp3 = src.dp3;
            this.p31 = src.p31;
        }
    }

    class HWTCRigExtract
    {
        public HWTCRigExtract()
        {
        }

        public bool Extract(string line,
            HWTCRig data)
        {
            // Text before the first "RIG" is dropped; without "RIG", Substring(-1) throws before
            // the try, so Filter has to accept the line first.
            int pos = line.IndexOf("RIG");
            line = line.Substring(pos);
            string patt = @"(?:""(?<m>[^""]*)"")|(?<m>[^,]+)";
            // Empty fields between commas produce no match and shift later values one position to
            // the left.
            System.Text.RegularExpressions.MatchCollection mc = System.Text.RegularExpressions.Regex.Matches(line, patt);

            // Fixes "." as the decimal separator for the conversions below, independent of the
            // machine's culture.
            NumberFormatInfo provider = new NumberFormatInfo();
            provider.NumberDecimalSeparator = ".";
            provider.NumberGroupSeparator = ",";
            provider.NumberGroupSizes = new int[] { 3 };

            int cnt = 0;
            while (cnt < mc.Count)
            {
                try
                {
                    System.Text.RegularExpressions.Match m = mc[cnt];
                    // The incoming order is t11, t12, t21, t22, t31, t32, which differs from the
                    // declaration order of the fields; positions past 16 are ignored.
                    switch (cnt)
                    {
                        case 0:
                            break;
                        case 1:
                            data.s = (UInt32)Convert.ToInt32(m.Groups["m"].Value);
                            break;
                        case 2:
                            // The (Int32) cast truncates toward zero, so "12.7" is stored as 12
                            // and "-3.7" as -3; q1 at position 8 is treated the same way.
                            data.t11 = (Int32)Convert.ToDouble(m.Groups["m"].Value, provider);
                            break;
                        case 3:
                            data.t12 = Convert.ToDouble(m.Groups["m"].Value, provider);
                            break;
                        case 4:
                            data.t21 = Convert.ToDouble(m.Groups["m"].Value, provider);
                            break;
                        case 5:
                            data.t22 = Convert.ToDouble(m.Groups["m"].Value, provider);
                            break;
                        case 6:
                            data.t31 = Convert.ToDouble(m.Groups["m"].Value, provider);
                            break;
                        case 7:
                            data.t32 = Convert.ToDouble(m.Groups["m"].Value, provider);
                            break;
                        case 8:
                            data.q1 = (Int32)Convert.ToDouble(m.Groups["m"].Value, provider);
                            break;
                        case 9:
                            data.q2 = Convert.ToDouble(m.Groups["m"].Value, provider);
                            break;
                        case 10:
                            data.q3 = Convert.ToDouble(m.Groups["m"].Value, provider);
                            break;
                        case 11:
                            data.dp1 = Convert.ToDouble(m.Groups["m"].Value, provider);
                            break;
                        case 12:
                            data.dp2 = Convert.ToDouble(m.Groups["m"].Value, provider);
                            break;
                        case 13:
                            data.dp3 = Convert.ToDouble(m.Groups["m"].Value, provider);
                            break;
                        case 14:
                            data.p11 = Convert.ToDouble(m.Groups["m"].Value, provider);
                            break;
                        case 15:
                            data.p22 = Convert.ToDouble(m.Groups["m"].Value, provider);
                            break;
                        case 16:
                            data.p31 = Convert.ToDouble(m.Groups["m"].Value, provider);
                            break;
                    }
                }
                catch (Exception)
                {
                    // Returning here leaves the fields already written from this line in place.
                    return false;
                }
                cnt++;
            }
            return true;
        }

        public bool Filter(string message)
        {

            // Matches "RIG" anywhere in the message, as an ordinal substring.
            if (StringUtils.Contains(message, "RIG", StringComparison.Ordinal)) return true;
            else return false;
        }
    }
}
