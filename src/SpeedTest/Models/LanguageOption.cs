/*
 * Pairs a code string with a resolved CultureInfo and a flag image, all read-only after
 * construction.
 */
using System.Drawing;
using System.Globalization;

namespace SpeedTest.Models
{
    public sealed class LanguageOption
    {
        public LanguageOption(string code, string cultureName, Image flag)
        {
            Code = code;
            // GetCultureInfo throws CultureNotFoundException for an unrecognized name, so a bad
            // name fails here.
            Culture = CultureInfo.GetCultureInfo(cultureName);
            Flag = flag;
        }

        public string Code { get; }
        public CultureInfo Culture { get; }
        public Image Flag { get; }

        public override string ToString() => Code;
    }
}
