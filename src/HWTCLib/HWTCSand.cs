/*
 * Parses "SAND" lines into a list of doubles of any length. Every field after the leading token is
 * converted with "." as the decimal separator, and the result replaces the list in the HWTCSand
 * instance. The copy constructors and CopyFrom build new lists, so copies never share storage with
 * their source.
 */
using System.Collections.Generic;
using System;
using System.Text.RegularExpressions;
using System.Linq;
using System.Globalization;
namespace HWTCLib
{
    public class HWTCSand
    {
        public List<double> data;
        public HWTCSand()
        {
            data = new List<double>();
        }
        public HWTCSand(HWTCSand src)
        {
            data = src.data.ToList();
        }
        public HWTCSand(IEnumerable<double> list)
        {
            data = list.ToList();
        }
        public HWTCSand CopyFrom(HWTCSand src)
        {
            data = src.data.ToList();
            return this;
        }
        public HWTCSand CopyFrom(IEnumerable<double> list)
        {
            data = list.ToList();
            return this;
        }
    }

    class HWTCSandExtract
    {
        public HWTCSandExtract()
        {
        }

        public bool Extract(string line,
            HWTCSand data)
        {
            int pos = line.IndexOf("SAND");
            line = line.Substring(pos);
            string patt = @"(?:""(?<m>[^""]*)"")|(?<m>[^,]+)";
            System.Text.RegularExpressions.MatchCollection mc = System.Text.RegularExpressions.Regex.Matches(line, patt);
            
            NumberFormatInfo provider = new NumberFormatInfo();
            provider.NumberDecimalSeparator = ".";
            provider.NumberGroupSeparator = ",";
            provider.NumberGroupSizes = new int[] { 3 };

            // ToList inside CopyFrom runs the lazy conversions before the assignment, so a bad
            // value throws out of Extract and leaves the previous list in place; Skip(1) drops the
            // "SAND" token.
            data.CopyFrom(mc.Cast<Match>().Skip(1).Select(v => Convert.ToDouble(v.Groups["m"].Value, provider)));

            return true;
        }

        public bool Filter(string message)
        {

            if (StringUtils.Contains(message, "SAND", StringComparison.Ordinal)) return true;
            else return false;
        }
    }


}
