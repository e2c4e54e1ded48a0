/*
 * Pairs a terminal device serial with a name; payment settings list these.
 */
namespace Solretor.Contracts;

public sealed record TerminalDeviceResponse(string Serial, string Name);
