/*
 * Checks e-mail address syntax against one case-insensitive regular expression that is built once,
 * when the class is first used.
 */
using System.Text.RegularExpressions;


namespace NorviRio
{
    public static class Validator
    {

        private static Regex ValidEmailRegex = CreateValidEmailRegex();

        /// <see href="http://msdn.microsoft.com/en-us/library/01escwtf.aspx"/>
        private static Regex CreateValidEmailRegex()
        {
            string validEmailPattern = @"^(?!\.)(""([^""\r\\]|\\[""\r\\])*""|" +
                @"([-a-z0-9!#$%&'*+/=?^_`{|}~]|(?<!\.)\.)*)(?<!\.)" +
                @"@[a-z0-9][\w\.-]*[a-z0-9]\.[a-z][a-z\.]*[a-z]$";

            return new Regex(validEmailPattern, RegexOptions.IgnoreCase);
        }

        public static bool EmailIsValid(string emailAddress)
        {
            // A null address throws ArgumentNullException from Regex.IsMatch.
            return ValidEmailRegex.IsMatch(emailAddress);
        }

    }
}
