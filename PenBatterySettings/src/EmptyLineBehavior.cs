/*
 * Four named options for how an empty line should be handled.
 */
namespace PenBatterySettings
{
    public enum EmptyLineBehavior
    {
        NoColumns,
        EmptyColumn,
        Ignore,
        EndOfFile
    }
}
