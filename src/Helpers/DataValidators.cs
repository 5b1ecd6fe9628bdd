/*
 * String checks and a fallback helper. IsValid rejects null, empty and whitespace-only text. The
 * email and digits checks call it first, so later parsing never sees such input.
 */
using System;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace DrariRix.Helpers
{
    public static class DataValidators
    {
        /// <summary>
        /// Anchored at both ends with *, so an empty string would match; IsOnlyDigits relies on
        /// IsValid to reject that case.
        /// </summary>
        static readonly string DigitsPattern = @"^[0-9]*$";

        public static bool IsValidEmail(string email)
        {
            try
            {
                if (IsValid(email))
                {
                    // MailAddress throws FormatException for a malformed address, which is caught
                    // below; the instance itself is discarded.
                    _ = new MailAddress(email);
                    return true;
                }

                return false;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Only ASCII 0-9 count: "123" passes, while "12 3" and "" fail.
        /// </summary>
        public static bool IsOnlyDigits(string digits)
        {
            return IsValid(digits) && Regex.IsMatch(digits, DigitsPattern);
        }

        public static string GetValidString(this string str)
        {
            return IsValid(str) ? str : "Not Available";
        }

        public static bool IsValid(this string str)
        {
            return !string.IsNullOrEmpty(str) && !string.IsNullOrWhiteSpace(str);
        }
    }
}
