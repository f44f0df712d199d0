using System.Globalization;

namespace IxriVia.UI
{
    public static class BigNumberFormatter
    {
        private const long Thousand = 1000L;
        private const long Million = 1000000L;
        private const long Billion = 1000000000L;
        private const long Trillion = 1000000000000L;

        /// <summary>
        /// Examples: 999 gives "999", 1,234 gives "1.23K", 12,345 gives "12.3K" and 123,456 gives
        /// "123K". Negative values get a leading minus.
        /// </summary>
        public static string Format(long value)
        {
            if (value < 0L)
                return "-" + Format(-value);
            if (value < Thousand)
                return value.ToString(CultureInfo.InvariantCulture);
            // A value that would round up to 1000 of a unit takes the next one: 999,999 gives
            // "1.00M", not "1000K".
            if (value < Million - Thousand / 2)
                return Compact(value, Thousand, "K");
            if (value < Billion - Million / 2)
                return Compact(value, Million, "M");
            if (value < Trillion - Billion / 2)
                return Compact(value, Billion, "B");
            return Compact(value, Trillion, "T");
        }

        public static string FormatExact(long value)
        {
            // Invariant culture always groups with commas: 1234567 gives "1,234,567".
            return value.ToString("N0", CultureInfo.InvariantCulture);
        }

        private static string Compact(long value, long unit, string suffix)
        {
            double scaled = value / (double)unit;
            // Fewer decimals as the scaled value grows, keeping about three significant digits. The
            // steps sit where rounding reaches the next digit, so 9.997 gives "10.0", not "10.00".
            string format = scaled >= 99.95 ? "F0" : scaled >= 9.995 ? "F1" : "F2";
            return scaled.ToString(format, CultureInfo.InvariantCulture) + suffix;
        }
    }
}
