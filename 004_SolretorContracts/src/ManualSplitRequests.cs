namespace Solretor.Contracts;

using System.ComponentModel.DataAnnotations;

/// <summary>
/// Sets the bill's explicit service-fee rate.
/// </summary>
/// <param name="ServiceFeeRate">The rate; fractional, [0, 1].</param>
/// <param name="Reason">Reason.</param>
public sealed record ServiceFeeRequest(
    [property: Required, Range(typeof(decimal), "0", "1")] decimal? ServiceFeeRate,
    [property: Required, MaxLength(400)] string Reason);

/// <summary>
/// Adjusts the bill by <paramref name="AmountCents" />.
/// </summary>
/// <param name="Kind">Surcharge or discount.</param>
/// <param name="AmountCents">Amount in cents (non-negative).</param>
/// <param name="Reason">Reason.</param>
/// <param name="Rate">Optional rate; fractional, [0, 1].</param>
public sealed record AdjustmentRequest(
    [property: Required, WireValues(typeof(AdjustmentKinds))] string Kind,
    [property: Range(0, long.MaxValue)] long AmountCents,
    [property: Required, MaxLength(400)] string Reason,
    [property: Range(typeof(decimal), "0", "1")] decimal? Rate = null);

/// <summary>
/// An explicit amount part for a manual split.
/// </summary>
/// <param name="Label">The part label.</param>
/// <param name="AmountCents">The part amount in cents.</param>
public sealed record AmountPart([property: Required, MaxLength(120)] string Label, [property: Range(1, long.MaxValue)] long AmountCents);

/// <summary>
/// A person for a manual custom split.
/// </summary>
/// <param name="Label">The person label.</param>
/// <param name="LineIds">
/// Optional: restrict this person to these bill-line ids.
/// </param>
public sealed record PersonPart([property: Required, MaxLength(120)] string Label, IReadOnlyList<Guid>? LineIds = null);

/// <summary>
/// Creates a manual split of the bill.
/// </summary>
/// <param name="Method">equal | manual | custom.</param>
/// <param name="Shares">For 'equal'.</param>
/// <param name="Parts">For 'manual'.</param>
/// <param name="People">For 'custom'.</param>
public sealed record SplitRequest(
    [property: Required, WireValues(typeof(SplitMethods))] string Method,
    [property: Range(1, 100)] int? Shares = null,
    IReadOnlyList<AmountPart>? Parts = null,
    [property: MaxLength(50)] IReadOnlyList<PersonPart>? People = null);
