using Solretor.Api.Shared;

namespace Solretor.Api.Modules.Stock;

/// <summary>The wire names of <see cref="MeasureUnit"/> (KG, G, L, ML, UN), in declaration order.</summary>
public static class MeasureUnits
{
    public static readonly IReadOnlyList<string> All = Enum.GetValues<MeasureUnit>().Select(u => u.ToWire()).ToArray();
}
