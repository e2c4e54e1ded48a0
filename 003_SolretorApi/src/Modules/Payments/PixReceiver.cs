namespace Solretor.Api.Modules.Payments;

/// <summary>
/// Identifies the Pix receiver.
/// </summary>
/// <param name="Key">The Pix key of the receiver.</param>
/// <param name="MerchantName">The receiver name.</param>
/// <param name="MerchantCity">The receiver city.</param>
public sealed record PixReceiver(string Key, string MerchantName, string MerchantCity);
