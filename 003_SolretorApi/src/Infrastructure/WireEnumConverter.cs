using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Solretor.Api.Infrastructure;

/// <summary>
/// EF Core bridge that stores enums in their wire string form.
/// </summary>
public sealed class WireEnumConverter<T> : ValueConverter<T, string> where T : struct, Enum
{
    /// <summary>
    /// Both conversions are expression trees, not delegates, so EF Core can compile them into its
    /// materializer and, where supported, translate them in queries.
    /// </summary>
    private static readonly Expression<Func<T, string>> ToProvider = value => Solretor.Api.Shared.WireEnum.ToWire(value);
    /// <summary>
    /// Parse sees stored text on every read, so a renamed or removed wire value breaks loading
    /// existing rows.
    /// </summary>
    private static readonly Expression<Func<string, T>> FromProvider = value => Solretor.Api.Shared.WireEnum.Parse<T>(value);

    /// <summary>
    /// Stateless, so one instance can be shared by every property of enum type T.
    /// </summary>
    public WireEnumConverter() : base(ToProvider, FromProvider) { }
}
