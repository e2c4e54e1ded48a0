/*
 * Pairs a movement-kind code with the label shown for it.
 */
namespace Solretor.Desktop.ViewModels;

public sealed record MovementKindOption(string Code, string Label);
