using Solretor.Api.Shared;

namespace Solretor.Api.Modules.Tenancy;

/// <summary>
/// Implements IVersioned; Version is the optimistic-concurrency token. Slug identifies the
/// organization, and "solretor-demo" marks the demo one.
/// </summary>
public sealed class Organization : IVersioned
{
    public Guid Id { get; set; }
    public string Slug { get; set; } = "";
    public string LegalName { get; set; } = "";
    public string TradeName { get; set; } = "";
    public bool Active { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public long Version { get; set; }
}
