/*
 * Carries PIX and terminal settings, each paired with a ready flag and a blocker list; the
 * trailing PIX bank and device fields are optional, defaulting to null or false.
 */
namespace Solretor.Contracts;

public sealed record PaymentSettingsResponse(
	string PixKey,
	string PixMerchantName,
	string PixMerchantCity,
	bool PixReady,
	IReadOnlyList<string> PixBlockers,
	string Terminal,
	string TerminalName,
	bool TerminalReady,
	IReadOnlyList<string> TerminalBlockers,
	string? PixBank = null,
	string? PixBankName = null,
	bool PixBankReady = false,
	IReadOnlyList<string>? PixBankBlockers = null,
	IReadOnlyList<TerminalDeviceResponse>? TerminalDevices = null
);
