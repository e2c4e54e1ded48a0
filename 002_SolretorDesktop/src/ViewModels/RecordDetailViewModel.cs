using System.Collections.Generic;

namespace Solretor.Desktop.ViewModels;

/// <summary>One labelled value in a detail page, e.g. "Total — R$ 12,00".</summary>
public sealed record FieldItem(string Label, string Value, bool IsWarning = false);

/// <summary>A titled group of fields; a page is a stack of these.</summary>
public sealed record FieldSection(string Title, IReadOnlyList<FieldItem> Items);
