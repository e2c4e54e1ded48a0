/*
 * Declares two immutable option records, each pairing a code with a label for display.
 */
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Desktop.Services;
using Solretor.Desktop.Services.Contracts;
using Solretor.Desktop.Views.Management;

namespace Solretor.Desktop.ViewModels.Management;

/// <summary>
/// As records, two options are equal when both Code and Label match.
/// </summary>
public sealed record CouvertPayoutOption(string Code, string Label);

public sealed record CouvertBasisOption(string Code, string Label);
