using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI.WebControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;


namespace Jaldevex.ImageUploadColumnCommon
{
    /// <summary>
    /// Class for data conversion
    /// </summary>
    public static class ConvertUtility
    {
        #region Convert between number and string...
        /// <summary>
        /// Convert client side input text to double value.
        /// </summary>
        /// <param name="text">Client side input text.</param>
        /// <returns>Double value.</returns>
        public static double ConvertClientTextToDouble(string text)
        {
            return ConvertClientTextToDouble(null, text);
        }

        /// <summary>
        /// Convert client side input text to double value.
        /// </summary>
        /// <param name="web">SPWeb</param>
        /// <param name="text">Client side input text.</param>
        /// <returns>Double value.</returns>
        public static double ConvertClientTextToDouble(SPWeb web, string text)
        {
            return ConvertClientTextToDouble(web, text, IsInPercentageFormat(text));
        }

        /// <summary>
        /// Convert client side input text to double value.
        /// </summary>
        /// <param name="text">Client side input text.</param>
        /// <returns>Double value.</returns>
        public static double ConvertClientTextToDouble(string text, bool percentage)
        {
            return ConvertClientTextToDouble(null, text, percentage);
        }

        /// <summary>
        /// Convert client side input text to double value.
        /// </summary>
        /// <param name="web">SPWeb</param>
        /// <param name="text">Client side input text.</param>
        /// <returns>Double value.</returns>
        public static double ConvertClientTextToDouble(SPWeb web, string text, bool percentage)
        {
            // The trailing "%" is removed only in percentage mode. For example, "12.5%" gives
            // 12.5, which is then divided by 100 to give 0.125.
            if (percentage && !string.IsNullOrEmpty(text) && text.EndsWith("%", StringComparison.Ordinal))
                text = text.Substring(0, text.Length - 1);

            // Parsing uses the number format for the web, or for the current context when web is
            // null. Invalid text throws FormatException.
            double value = double.Parse(text, CultureUtility.GetCurrentNumberFormatInfo(web));
            if (percentage)
                value /= 100;
            return value;
        }

        /// <summary>
        /// Convert double value to client side text.
        /// </summary>
        /// <param name="value">Double value.</param>
        /// <returns>Client side text.</returns>
        public static string ConvertDoubleToClientText(double value)
        {
            return ConvertDoubleToClientText(null, value);
        }

        /// <summary>
        /// Convert double value to client side text.
        /// </summary>
        /// <param name="web">SPWeb</param>
        /// <param name="value">Double value.</param>
        /// <returns>Client side text.</returns>
        public static string ConvertDoubleToClientText(SPWeb web, double value)
        {
            return value.ToString(CultureUtility.GetCurrentNumberFormatInfo(web));
        }

        public static string ConvertDoubleToClientText(double value, string format)
        {
            return ConvertDoubleToClientText(null, value, format);
        }

        public static string ConvertDoubleToClientText(SPWeb web, double value, string format)
        {
            NumberFormatInfo ni = CultureUtility.GetCurrentNumberFormatInfo(web);
            if (string.IsNullOrEmpty(format))
                return value.ToString(ni);
            else
                return value.ToString(format, ni);
        }

        /// <summary>
        /// Convert integer value to client side text.
        /// </summary>
        /// <param name="value">Integer value.</param>
        /// <returns>Client side text.</returns>
        public static string ConvertIntegerToString(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Convert percent widh suffix and double value to client side text.
        /// </summary>
        /// <param name="value">Percent with suffix value.</param>
        /// <returns>Client side text.</returns>
        public static string ConvertPercentToClientText(double value)
        {
            return ConvertPercentToClientText(null, value);
        }

        /// <summary>
        /// Convert percent widh suffix and double value to client side text.
        /// </summary>
        /// <param name="web"></param>
        /// <param name="value">Percent with suffix value.</param>
        /// <returns>Client side text.</returns>
        public static string ConvertPercentToClientText(SPWeb web, double value)
        {
            // This is the reverse of percentage parsing. It gives 0.125 as "12.5" with no "%"
            // suffix.
            return ConvertDoubleToClientText(web, value * 100);
        }

        /// <summary>
        /// Convert percent with suffix to double value.
        /// </summary>
        /// <param name="percentText">Percent with suffix.</param>
        /// <returns>Double value.</returns>
        public static double ConvertPercentToDouble(string percentText)
        {
            return ConvertPercentToDouble(null, percentText);
        }

        /// <summary>
        /// Convert percent with suffix to double value.
        /// </summary>
        /// <param name="web">SPWeb</param>
        /// <param name="percentText">Percent with suffix.</param>
        /// <returns>Double value.</returns>
        public static double ConvertPercentToDouble(SPWeb web, string percentText)
        {
            return ConvertClientTextToDouble(web, percentText, true);
        }

        /// <summary>
        /// Convert text to integer value.
        /// </summary>
        /// <param name="value">Text.</param>
        /// <param name="defValue">Default value.</param>
        /// <returns>Integer value.</returns>
        public static int ConvertStringToInteger(string value, int defValue)
        {
            int result;

            int val = defValue;
            if (!string.IsNullOrEmpty(value))
            {
                // NumberStyles.Number allows group separators and a decimal point, but any
                // fraction makes TryParse fail. Because of that, "1,000" gives 1000 while "1.5"
                // gives defValue.
                if (int.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out result))
                    val = result;
            }
            return val;
        }
        #endregion Convert between number and string...

        #region Convert between DateTime and string...
        /// <summary>
        /// Convert any object to a DateTime value.
        /// </summary>
        /// <param name="datetime">Object to convert.</param>
        /// <param name="defValue">Default date value.</param>
        /// <returns></returns>
        public static DateTime ConvertToDateTime(object datetime, DateTime defValue)
        {
            DateTime value;

            if (!TryDateTimeParse(datetime, out value))
                value = defValue;
            return value;
        }

        #endregion Convert between DateTime and string...


        /// <summary>
        /// Determine the string is Guid format string or not.
        /// </summary>
        /// <param name="strId">Guid string.</param>
        /// <returns>True, if the string is valid Guid format string.</returns>
        public static bool IsGuid(string strId)
        {
            if (string.IsNullOrEmpty(strId))
                return false;

            strId = strId.Trim();
            // Anything shorter than 32 characters after trimming is rejected before any regex
            // runs.
            if (strId.Length < 32)
                return false;
            else if (!(strId.Contains("x") || strId.Contains("X")))
            {
                // Accepts 32 hex digits, or 8-4-4-4-12 groups that are bare or wrapped in
                // parentheses or braces.
                return System.Text.RegularExpressions.Regex.IsMatch(strId, @"^([a-fA-F\d]{8}-([a-fA-F\d]{4}-){3}[a-fA-F\d]{12}|\([a-fA-F\d]{8}-([a-fA-F\d]{4}-){3}[a-fA-F\d]{12}\)|\{[a-fA-F\d]{8}-([a-fA-F\d]{4}-){3}[a-fA-F\d]{12}\}|[a-fA-F\d]{32})$", RegexOptions.Compiled);
            }
            else
            {
                strId = strId.Replace(" ", "");
                // Text containing "x" is checked against the hex-literal form
                // {0x........,0x....,0x....,{0x..,...}} after its spaces are removed.
                return System.Text.RegularExpressions.Regex.IsMatch(strId, @"^\{0[x|X][a-fA-F\d]{8},(0[x|X][a-fA-F\d]{4},){2}\{(0[x|X][a-fA-F\d]{2},){7}0[x|X][a-fA-F\d]{2}\}\}$", RegexOptions.Compiled);
            }

        }

        //-------------------------------------------------------------------
        /// <summary>
        /// Check the text is percentage format or not.
        /// </summary>
        /// <param name="text">Text</param>
        /// <returns>true, if the <c>text</c> is percentage format; false othewise.</returns>
        //-------------------------------------------------------------------
        public static bool IsInPercentageFormat(string text)
        {
            return !string.IsNullOrEmpty(text) && text.EndsWith("%", StringComparison.Ordinal);
        }

        /// <summary>
        /// Try to Convert client side input text to double value.
        /// </summary>
        /// <param name="text">Client side input text.</param>
        /// <param name="val">Double value</param>
        /// <returns>Double value.</returns>
        public static bool TryConvertClientTextToDouble(string text, out double val)
        {
            return TryConvertClientTextToDouble(null, text, out val);
        }

        /// <summary>
        /// Try to Convert client side input text to double value.
        /// </summary>
        /// <param name="web">SPWeb</param>
        /// <param name="text">Client side input text.</param>
        /// <returns>Double value.</returns>
        public static bool TryConvertClientTextToDouble(SPWeb web, string text, out double val)
        {
            // NaN is the failure marker, so text that parses to NaN also counts as failure.
            val = double.NaN;
            try
            {
                val = ConvertClientTextToDouble(web, text);
            }
            catch { }
            return !double.IsNaN(val);
        }

        //-------------------------------------------------------------
        /// <summary>
        /// Convert datetime value.
        /// </summary>
        /// <param name="datetime">DateTime object.</param>
        /// <param name="value">Converted value.</param>
        /// <returns>True, if converted correctly; False otherwise.</returns>
        //-------------------------------------------------------------
        public static bool TryDateTimeParse(object datetime, out DateTime value)
        {
            bool result = false;
            value = DateTime.MinValue;
            if (datetime != null)
            {
                DateTime tmpVal;
                if (datetime is DateTime)
                {
                    value = (DateTime)datetime;
                    return true;
                }
                // A boxed nullable with a value boxes as a plain DateTime and is handled above, so
                // this branch only decides the result for that case.
                if (datetime is DateTime?)
                {
                    DateTime? nullableDateTime = (DateTime?)datetime;
                    if (nullableDateTime.HasValue)
                    {
                        value = nullableDateTime.Value;
                        result = true;
                    }
                    return result;
                }
                // Values in the "datetime;#" form have that prefix removed before parsing.
                string datetimeExceptInternalName = "datetime;#";
                string strDatetime = datetime.ToString();
                if (!string.IsNullOrEmpty(strDatetime) && strDatetime.IndexOf(datetimeExceptInternalName) == 0)
                {
                    strDatetime = strDatetime.Substring(datetimeExceptInternalName.Length);
                }

                try
                {
                    // The ISO 8601 XML form is tried first. If that fails, the text is parsed
                    // using the culture of the current thread.
                    value = SPUtility.CreateSystemDateTimeFromXmlDataDateTimeFormat(strDatetime);
                    result = true;
                }
                catch { }

                if (!result)
                {
                    if (DateTime.TryParse(strDatetime, out tmpVal))
                    {
                        value = tmpVal;
                        result = true;
                    }
                }
            }
            return result;
        }
    }
}
