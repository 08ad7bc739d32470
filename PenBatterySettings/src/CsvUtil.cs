/*
 * Declares an empty internal class with no members.
 */
namespace PenBatterySettings
{
    class CsvUtil
    {
    }
}
