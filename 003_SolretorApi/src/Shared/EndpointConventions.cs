namespace Solretor.Api.Shared;

/// <summary>
/// Permission checks on endpoints, against the constants of <see cref="Permissions"/>. Written as
/// extensions, so a mapping reads <c>.RequirePermission("cash.read")</c>; the Cash endpoints call
/// the same methods in static form.
/// </summary>
public static class EndpointConventions
{
    /// <summary>
    /// Refuses the request with 403 unless the caller's <see cref="TenantContext"/> holds
    /// <paramref name="permission"/> (401 when nobody is signed in). The check is placed before
    /// every other filter of the endpoint, whatever the order of the calls, so a caller without the
    /// permission learns nothing from validation errors either.
    /// </summary>
    public static TBuilder RequirePermission<TBuilder>(this TBuilder builder, string permission)
        where TBuilder : IEndpointConventionBuilder
    {
        builder.Add(endpoint =>
        {
            endpoint.FilterFactories.Insert(0, (_, next) => context =>
            {
                context.HttpContext.RequestServices.GetRequiredService<TenantContext>().RequirePermission(permission);
                return next(context);
            });
        });
        return builder;
    }
}
