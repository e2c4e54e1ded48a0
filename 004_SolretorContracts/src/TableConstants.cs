/*
 * Defines string codes for table statuses, table shapes and structure kinds. The shape COUNTER is
 * the same string as SessionKinds.Counter, so the field that holds it gives its meaning.
 */
namespace Solretor.Contracts;

public static class TableStatuses
{
    public const string Free = "FREE";
    public const string Occupied = "OCCUPIED";
    public const string Cleaning = "CLEANING";
    public const string Inactive = "INACTIVE";
}

public static class TableShapes
{
    public const string Square = "SQUARE";
    public const string Rectangle = "RECTANGLE";
    public const string Round = "ROUND";
    public const string Counter = "COUNTER";
}

public static class StructureKinds
{
    public const string Wall = "WALL";
    public const string Door = "DOOR";
    public const string Bar = "BAR";
    public const string WaiterStation = "WAITER_STATION";
    public const string Region = "REGION";
}
