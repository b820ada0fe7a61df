/*
 * Static helpers for numeric work: unit and tolerance constants, a log string tagged with the
 * caller, regex checks for numeric text, hexadecimal parsing, fixed-length substrings and
 * comparison within a tolerance.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace AuroraDeviceCommon.Utils
{
    public static class Utils
    {
        #region Constants
        public const    double  R2D = 180.0 / Math.PI;  // Radian to Degree
        public const    double  D2R = Math.PI / 180.0;   // Degree to Radian           
        public const    double  Hecto = 100.0;
        public const    double  Kilo = 1000.0;
        public const    double  Milli = 0.001;
        public const    double  EPS2 = 0.01;  
        public const    double  EPS3 = 0.001;
        public const    double  EPS4 = 0.0001;  
        public const    double  EPS7 = 0.0000001;
        #endregion
        #region Utility-general Methods
        public static string WriteLogTag(in string message, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            return message +" ("+ memberName+":"+ line+")";
        }
        public static bool IsNumeric(ref string strValue, bool isHex = false)
        {
            // Accepts an optional sign, digits, and at most one decimal point that must be
            // followed by a digit: "12", "-3.5" and ".5" match, while "5." and "" do not.
            if (isHex == false)
            { return Regex.IsMatch(strValue, @"^[-+]?\d*(\.?\d+)$"); }
            else
            {
                // Hex digits only, with an optional sign and no 0x prefix.
                return Regex.IsMatch(strValue, @"^[-+]?[a-fA-F0-9]+$");
            }
        }
        public static Int16 Hex2short(string value)
        {
            // AllowHexSpecifier reads the bits directly, so "FFFF" parses to -1 and "8000" to
            // -32768.
            return Int16.Parse(value, NumberStyles.AllowHexSpecifier);
        }        
        public static String StrLeft(string value, int length)
        {
            if (String.IsNullOrEmpty(value))
                return String.Empty;

            // A length longer than value throws ArgumentOutOfRangeException, and the same holds in
            // StrRight.
            return value.Substring(0, length);
        }
        public static int Hex2Int(string value)
        {
            return int.Parse(value, NumberStyles.AllowHexSpecifier);
        }

        public static int Hex2Int(string value, out bool bRet)
        {
            try
            {
                int ret = int.Parse(value, NumberStyles.AllowHexSpecifier);
                bRet = true;
                return ret;
            }
            catch
            {
                // Any parse failure, including null, invalid digits or overflow, returns 0 with
                // bRet set to false.
                bRet = false;
                return 0;
            }
        }
        public static String StrRight(string value, int length)
        {
            if (String.IsNullOrEmpty(value))
                return "";

            return value.Substring(value.Length - length);
        }
        public static bool IsEqual(float val1, float val2, int unit = 5)
        {
            // unit is a count of decimal places: the default 5 gives an epsilon of 0.00001, and
            // values exactly epsilon apart are not equal.
            double epsilon = Math.Pow(0.1, unit);

            if (Math.Abs(val1 - val2) < epsilon)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public static bool IsEqual(double val1, double val2, int unit = 13)
        {
            double epsilon = Math.Pow(0.1, unit);//13

            if (Math.Abs(val1 - val2) < epsilon)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion
    }

   
}
