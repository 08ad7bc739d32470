/*
 * Integer return codes grouped by range: 1 to 5 carry a battery level, 10 and 11 tell how the
 * operator closed the window, and every error code is 100 or above.
 */
namespace PenBatterySettings.Common
{
    public class AppReturnCodes
    {
        /// <summary>
        /// Zero is kept apart from every battery level, so it cannot be mistaken for a measurement.
        /// </summary>
        public const int RETCODE_NOTUSE                                 = 0;

        public const int RETCODE_BATTERYLEVEL1                          = 1;
        public const int RETCODE_BATTERYLEVEL2                          = 2;
        public const int RETCODE_BATTERYLEVEL3                          = 3;
        public const int RETCODE_BATTERYLEVEL4                          = 4;
        public const int RETCODE_BATTERYLEVEL5                          = 5;
        
        public const int RETCODE_OPERATORCLOSED_OK                      = 10;
        public const int RETCODE_OPERATORCLOSED_CANCEL                  = 11;

        /// <summary>
        /// Because all error codes start at 100, a single comparison separates failures from levels
        /// and close results.
        /// </summary>
        public const int RETCODE_SYNTAXERROR                            = 100;
        public const int RETCODE_INTERNALERROR_INITFAILED               = 101;
        public const int RETCODE_INTERNALERROR_UNSUPPORTEDWINTABDRIVER  = 102;
        public const int RETCODE_RUNTIMEERROR                           = 103;
        public const int RETCODE_ANOTHERAPPINSTANCERUNNING              = 104;
    }
}
