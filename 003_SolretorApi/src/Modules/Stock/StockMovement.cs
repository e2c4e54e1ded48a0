/*
 * Enums for the units stock is measured in and the kinds of stock movement.
 */
namespace Solretor.Api.Modules.Stock;

public enum MeasureUnit { Kg, G, L, Ml, Un }

public enum StockMovementKind { Entry, Consumption, Reversal, Loss, Adjustment }
