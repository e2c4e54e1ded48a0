/*
 * Feeds the in-process print loop by claiming and acknowledging jobs through PrintDispatch. Each
 * call opens its own service scope, so PrintDispatch is resolved and disposed within that call
 * rather than held by the long-running worker.
 */
using Solretor.Printing;

namespace Solretor.Api.Modules.Printing;

public sealed class ServerPrintSource : IPrintJobSource
{
    private readonly IServiceScopeFactory scopes;
    public ServerPrintSource(IServiceScopeFactory scopes) => this.scopes = scopes;

    public async Task<DispatchJob?> NextAsync(CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        // A null agent makes this claim on behalf of the server itself.
        return await scope.ServiceProvider.GetRequiredService<PrintDispatch>().ClaimNextAsync(null, ct);
    }

    public async Task AcknowledgeAsync(Guid jobId, bool success, string? error, CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<PrintDispatch>()
            .AcknowledgeAsync(jobId, "servidor", success, error, null, ct);
    }
}
