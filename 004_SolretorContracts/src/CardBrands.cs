/*
 * Uppercase card brand codes as string constants, plus one read-only list of them.
 */
namespace Solretor.Contracts;

/// Normalized card brands the app understands for debit/credit checkout.
public static class CardBrands
{
	public const string Visa = "VISA";
	public const string Mastercard = "MASTERCARD";
	public const string Elo = "ELO";
	public const string Amex = "AMEX";
	public const string Hipercard = "HIPERCARD";
	public const string Diners = "DINERS";
	public const string Other = "OTHER";

	/// <summary>
	/// Holds all seven codes in declaration order, Other last, built once when the type
	/// initializes.
	/// </summary>
	public static readonly IReadOnlyList<string> All =
		[Visa, Mastercard, Elo, Amex, Hipercard, Diners, Other];
}
