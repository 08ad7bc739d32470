/*
 * Numbers supported Windows releases in release order from one; zero, the default value, matches
 * no member.
 */
namespace PenBatteryNotifier
{
    public enum SupportedOS
    {
        VER_WIN7 = 1,
        VER_WIN8 = 2,
        VER_WIN81 = 3,
        VER_WIN10 =4
    }
}
