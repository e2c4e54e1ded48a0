/*
 * Defines the string codes for kinds of stock movement: entry, consumption, reversal, loss and
 * adjustment.
 */
namespace Solretor.Contracts;

public static class StockMovementKinds
{
    public const string Entry = "ENTRY";
    public const string Consumption = "CONSUMPTION";
    public const string Reversal = "REVERSAL";
    public const string Loss = "LOSS";
    public const string Adjustment = "ADJUSTMENT";
}
