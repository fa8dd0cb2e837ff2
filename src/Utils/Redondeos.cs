/*
 * Rounds decimals to a given number of places in two ways, both first truncating the value to one
 * digit past the target precision so that only that next digit decides the result.
 * CustomRound_5A9_RoundHalfUp sends a 5 away from zero, while CustomRound_0A5_RoundHalfDown sends
 * it downward. Both go through Truncar and throw ArgumentOutOfRangeException on a negative
 * precision.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

namespace MiteRia.Utils
{
    public sealed class csRedondeosYTruncados
    {

        private static int NumeroDigitosDecimales(string value)
        {
            int DecimalsCount = 0;

            if ((value.Split('.').Count() > 1))
            {
                DecimalsCount = value.Split('.').ToList().ElementAt(1).Length;
            }
            else
            {
                DecimalsCount = 0;
            }
            return DecimalsCount;
        }

        /// <summary>
        /// Scales by 10^places, drops the fraction toward zero and scales back: 2.3789 at 2 places
        /// gives 237.89, then 237, then 2.37, and -2.3789 gives -2.37. Zero skips the arithmetic,
        /// and places above 28 overflows the decimal cast.
        /// </summary>
        private static decimal Truncar(decimal value, int places)
        {
            decimal truncValue = 0;
            if (places < 0)
                throw new ArgumentOutOfRangeException(Validation.StringTable.GetString2(0x1BAFD));

            try
            {
                if (value != 0)
                {
                    decimal factor = (decimal)Math.Pow(10, places);
                    decimal tmp = Math.Truncate(factor * value);
                    truncValue = tmp / factor;
                }
            }
            catch (Exception)
            {

                throw;
            }

            return truncValue;
        }

        /// <summary>
        /// custom 5A9 round decimals
        /// </summary>
        /// <param name="precision">1 2 3 4 5 6 7 8 9</param>
        public static decimal CustomRound_5A9_RoundHalfUp(decimal valueToRound, int precision)
        {
            decimal retval = 0;
            if (precision < 0)
                throw new ArgumentOutOfRangeException(Validation.StringTable.GetString2(0x1BAFD));

            // Digits past the extra one are discarded, so 2.34499 at precision 2 becomes 2.344 and
            // rounds to 2.34, while 2.345 rounds to 2.35.
            valueToRound = Truncar(valueToRound, precision + 1);
            retval = Math.Round(valueToRound, precision, MidpointRounding.AwayFromZero);

            return retval;
        }

        /// <summary>
        /// custom 0A5 round decimals
        /// </summary>
        /// <param name="precision">1 2 3 4 5 6 7 8 9</param>
        public static decimal CustomRound_0A5_RoundHalfDown(decimal valueToRound, int precision)
        {
            decimal retval = 0;
            int base10 = 10;
            decimal Redondeo5 = new decimal(0.5);

            if (precision < 0)
                throw new ArgumentOutOfRangeException(Validation.StringTable.GetString2(0x1BAFD));

            // Truncation happens first, so 2.3451 at precision 2 becomes 2.345 and ends at 2.34,
            // not 2.35.
            valueToRound = Truncar(valueToRound, precision + 1);

            // The factor would be 1 here, so this is the same formula without the scaling.
            if (precision == 0)
            {
                retval = Math.Ceiling(valueToRound - Redondeo5);
            }
            else
            {
                decimal factor = Convert.ToDecimal(Math.Pow(base10, precision));
                // At precision 2, 2.345 gives 234.5 - 0.5 = 234, so 2.34, and 2.346 gives
                // Ceiling(234.1) = 235, so 2.35. For negatives a half also goes down: -2.345 gives
                // -2.35.
                retval = Math.Ceiling(valueToRound * factor - Redondeo5) / factor;
            }

            return retval;

        }

    }

}
