using System;
using System.Text.RegularExpressions;

namespace Brateria.Enterprise.Common
{
    /// <summary>
    /// Checks of settings values by regular expression.
    /// </summary>
    public class RegexUtilities
    {
        /// <summary>
        /// An address: a local part, "@" and a domain of dot-separated labels ending in a label of
        /// at least two letters.
        /// </summary>
        private static readonly Regex EmailRegex = new Regex(
            @"[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+(\.[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+)*@([A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?\.)+[A-Za-z]{2,}",
            RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(Global.RegexTimeout));

        /// <summary>
        /// True when the value contains an address, so "Name &lt;name@example.com&gt;" and a list
        /// of addresses pass as well. Null, empty and whitespace-only values are not valid.
        /// </summary>
        public bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return false;
            }

            return EmailRegex.IsMatch(email);
        }
    }
}
