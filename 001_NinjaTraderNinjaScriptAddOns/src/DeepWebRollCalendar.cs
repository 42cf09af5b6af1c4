#region Using declarations
using System;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    // Contract months, last trading days and roll dates of the roots the
    // bridge resolves. Business days are Monday to Friday; there is no
    // holiday calendar. Every date is worked out in the month in which the
    // contract expires: its contract month, for CL the month before it.
    public static class DeepWebRollCalendar
    {
        private static readonly int[] Quarterly = new int[] { 3, 6, 9, 12 };
        private static readonly int[] EvenMonths = new int[] { 2, 4, 6, 8, 10, 12 };
        private static readonly int[] AllMonths = new int[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 };

        public static int[] ActiveMonths(string root)
        {
            if (root == "NQ" || root == "ES" || root == "6E")
            {
                return Quarterly;
            }
            if (root == "GC")
            {
                return EvenMonths;
            }
            return AllMonths;
        }

        public static DateTime LastTradingDay(string root, DateTime expiry)
        {
            DateTime first = new DateTime(expiry.Year, expiry.Month, 1);
            if (root == "6E")
            {
                return BusinessDaysBefore(NthWeekday(first, DayOfWeek.Wednesday, 3), 2);
            }
            if (root == "GC")
            {
                return ThirdLastBusinessDay(first);
            }
            if (root == "CL")
            {
                DateTime day25 = first.AddDays(24);
                bool weekend = day25.DayOfWeek == DayOfWeek.Saturday || day25.DayOfWeek == DayOfWeek.Sunday;
                return BusinessDaysBefore(day25, weekend ? 4 : 3);
            }
            return NthWeekday(first, DayOfWeek.Friday, 3);
        }

        public static DateTime RollDate(string root, DateTime expiry)
        {
            DateTime first = new DateTime(expiry.Year, expiry.Month, 1);
            if (root == "GC")
            {
                return ThirdLastBusinessDay(first.AddMonths(-1));
            }
            if (root == "CL")
            {
                return BusinessDaysBefore(LastTradingDay(root, expiry), 3);
            }
            return NthWeekday(first, DayOfWeek.Friday, 3).AddDays(-8);
        }

        public static bool IsRolled(string root, DateTime expiry, DateTime today)
        {
            return today.Date >= RollDate(root, expiry);
        }

        // The instrument's own expiry counts when it lies in the month in
        // which the contract (year, month) expires; otherwise the root's last
        // trading day in that month stands in for it.
        public static DateTime ExpiryFor(string root, DateTime instrumentExpiry, int year, int month)
        {
            DateTime expiryMonth = new DateTime(year, month, 1);
            if (root == "CL")
            {
                expiryMonth = expiryMonth.AddMonths(-1);
            }
            if (instrumentExpiry.Year == expiryMonth.Year && instrumentExpiry.Month == expiryMonth.Month)
            {
                return instrumentExpiry.Date;
            }
            return LastTradingDay(root, expiryMonth);
        }

        private static DateTime NthWeekday(DateTime first, DayOfWeek weekday, int n)
        {
            int offset = ((int)weekday - (int)first.DayOfWeek + 7) % 7;
            return first.AddDays(offset + 7 * (n - 1));
        }

        private static bool IsBusinessDay(DateTime day)
        {
            return day.DayOfWeek != DayOfWeek.Saturday && day.DayOfWeek != DayOfWeek.Sunday;
        }

        private static DateTime BusinessDaysBefore(DateTime day, int count)
        {
            DateTime current = day;
            while (count > 0)
            {
                current = current.AddDays(-1);
                if (IsBusinessDay(current))
                {
                    count--;
                }
            }
            return current;
        }

        private static DateTime ThirdLastBusinessDay(DateTime first)
        {
            // Two business days before the last business day of the month.
            DateTime last = first.AddMonths(1).AddDays(-1);
            while (!IsBusinessDay(last))
            {
                last = last.AddDays(-1);
            }
            return BusinessDaysBefore(last, 2);
        }
    }
}
