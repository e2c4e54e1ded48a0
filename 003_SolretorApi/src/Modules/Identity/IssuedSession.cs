using Solretor.Contracts;

namespace Solretor.Api.Modules.Identity;

/// <summary>Result of a successful username-and-password login (or first-run bootstrap).</summary>
public sealed record IssuedSession(LoginResponse Response, string Token);
