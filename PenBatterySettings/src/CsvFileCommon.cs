/*
 * Keeps the four CSV special characters in one shared array and exposes slots 0 and 1 as the
 * settable delimiter and quote for derived classes.
 */
namespace PenBatterySettings {
    public abstract class CsvFileCommon {
        protected char[] SpecialChars = {',', '"', '\r', '\n'};

        public char Delimiter {
            get { return SpecialChars[DelimiterIndex]; }
            set { SpecialChars[DelimiterIndex] = value; }
        }

        public char Quote {
            get { return SpecialChars[QuoteIndex]; }
            set { SpecialChars[QuoteIndex] = value; }
        }

        const int DelimiterIndex = 0;
        const int QuoteIndex = 1;
    }
}
