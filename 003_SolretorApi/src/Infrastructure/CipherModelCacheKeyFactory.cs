namespace Solretor.Api.Infrastructure;

/// <summary>
/// Includes the resolved cipher id in EF Core's model-cache key so process-lifetime contexts
/// cannot reuse a model shape built for a different tenant cipher.
/// </summary>
public sealed class CipherModelCacheKeyFactory : Microsoft.EntityFrameworkCore.Infrastructure.IModelCacheKeyFactory
{
    public object Create(Microsoft.EntityFrameworkCore.DbContext context, bool designTime)
    {
        // Any other context type keeps the default key of type and design-time flag, so only
        // MesaDbContext models are split per cipher id.
        var ctx = context as Solretor.Api.Infrastructure.MesaDbContext;
        return ctx is null
            ? (context.GetType(), designTime)
            : (context.GetType(), ctx.CipherKeyId, designTime);
    }
}
