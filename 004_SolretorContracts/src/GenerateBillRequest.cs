namespace Solretor.Contracts;

using System.ComponentModel.DataAnnotations;

/// <summary>
/// Optional inputs for bill generation.
/// </summary>
/// <param name="ServiceFeeRate">Optional service-fee rate in [0,1].</param>
public sealed record GenerateBillRequest([property: Range(typeof(decimal), "0", "1")] decimal? ServiceFeeRate = null);
