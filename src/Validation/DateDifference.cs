/*
 * Splits the span between two dates, end day included, into whole years, months and leftover days.
 * The constructor does all of the work once, borrowing like column subtraction: a day shortfall
 * borrows the length of the month before the end month, and a month shortfall borrows twelve
 * months. ToString then formats the stored parts through a string table entry.
 */
using System;

namespace Validation
{
    internal sealed class DateDifference
    {
        private DateTime fromDate;
        private DateTime toDate;
        private int years;
        private int months;
        private int days;
        /// <summary>
        /// Indexed by end month minus one, this gives the length of the month before it. Index 0 is
        /// December for a January end, and the -1 for February is resolved by leap year.
        /// </summary>
        private int[] monthDays = new int[13] { 31, 31, -1, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };

        public DateDifference(DateTime startDate, DateTime endDate)
        {
            this.fromDate = startDate;
            // The added day makes the end date count as part of the span.
            this.toDate = endDate.AddDays(1);
            int num = 0;
            if (this.fromDate.Day > this.toDate.Day)
            {
                num = this.monthDays[this.toDate.Month - 1];
            }
            if (num == -1)
            {
                if (DateTime.IsLeapYear(this.toDate.Year))
                {
                    num = 0x1d;
                }
                else
                {
                    num = 0x1c;
                }
            }
            if (num != 0)
            {
                this.days = ((this.toDate.Day + num) - this.fromDate.Day);
                num = 1;
            }
            else
            {
                this.days = this.toDate.Day - this.fromDate.Day;
            }
            // num is 1 here when days borrowed a month. For example, start day 20 of month 3 and
            // end day 4 of month 5 give toDate day 5, so days = 5 + 30 - 20 = 15, months = 5 - 4 =
            // 1 and years = 0.
            if ((this.fromDate.Month + num) > this.toDate.Month)
            {
                this.months = ((this.toDate.Month + 12) - (this.fromDate.Month + num));
                num = 1;
            }
            else
            {
                this.months = this.toDate.Month - (this.fromDate.Month + num);
                num = 0;
            }
            this.years = this.toDate.Year - (this.fromDate.Year + num);
        }

        public override string ToString()
        {
            string format = StringTable.GetString2(0x1BB42);
            // Years and months at zero or below drop out as empty strings, but the day count is
            // always passed to the format.
            string yearsPart = (this.GetYears() <= 0) ? "" : (this.GetYears().ToString() + StringTable.GetString2(0x1BB59));
            string monthsPart = (this.GetMonths() <= 0) ? "" : (this.GetMonths().ToString() + StringTable.GetString2(0x17950));
            return string.Format(format, yearsPart, monthsPart, this.GetDays().ToString());
        }

        public int GetYears()
        {
            return this.years;
        }

        public int GetMonths()
        {
            return this.months;
        }

        public int GetDays()
        {
            return this.days;
        }
    }
}
