using System;
using System.Text.RegularExpressions;

namespace Gravy.Shared
{
    /// <summary>
    /// Reads the game's start location names, such as "Cochran Airport 04L" or "Yeager Airport".
    /// </summary>
    internal static class RunwayNames
    {
        /// <summary>A trailing designator: 01 to 36, or 1 to 9, with an optional L, C or R.</summary>
        private static readonly Regex TrailingDesignator =
            new Regex(@"(?:^|\s)((?:0[1-9]|[12][0-9]|3[0-6]|[1-9])[LCR]?)\s*$", RegexOptions.IgnoreCase);

        private static readonly Regex FieldWord =
            new Regex(@"\b(?:Airport|Airfield|Airstrip|Runway)\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// True when the name ends in a designator or names a field; false for carriers, hangars,
        /// water starts and the like.
        /// </summary>
        public static bool IsRunway(string name) =>
            TrailingDesignator.IsMatch(name) || FieldWord.IsMatch(name);

        /// <summary>The name less a trailing designator, trimmed.</summary>
        public static string Airport(string name) =>
            TrailingDesignator.Replace(name, "").Trim();

        /// <summary>
        /// The trailing designator as written; without one, the runway number of the heading, two
        /// digits, 36 for north ("Bandit Airport" at 212° gives "21").
        /// </summary>
        public static string Designator(string name, float headingDegrees)
        {
            Match match = TrailingDesignator.Match(name);

            if (match.Success)
            {
                return match.Groups[1].Value;
            }

            int number = (int)Math.Round((headingDegrees % 360 + 360) % 360 / 10.0, MidpointRounding.AwayFromZero) % 36;

            return (number == 0 ? 36 : number).ToString("00");
        }
    }
}
