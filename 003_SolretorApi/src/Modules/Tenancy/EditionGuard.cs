using Solretor.Api.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Tenancy;

// Um único banco não mistura a demonstração com um restaurante real, nos dois sentidos.
public static class EditionGuard
{
    /// <summary>
    /// Run before serving. In demo mode any organization other than solretor-demo aborts startup;
    /// otherwise the demo organization aborts it. An empty database passes in both modes.
    /// </summary>
    public static async Task EnsureAsync(MesaDbContext db, bool demo, CancellationToken ct)
    {
        if (demo)
        {
            // A demonstração recusa um banco que já tenha um restaurante real.
            if (await db.Organizations.AnyAsync(o => o.Slug != "solretor-demo", ct))
            {
                throw new InvalidOperationException(
                    "Solretor:Demo está ligado, mas este banco já tem um restaurante real. " +
                    "A demonstração usa um banco próprio: aponte ConnectionStrings:Mesa para " +
                    "outro banco ou desligue Solretor:Demo.");
            }
            // Demo mode needs no further check; only the real-data check below applies to non-demo
            // runs.
            return;
        }

        // The demo's passwords are public, so a real install must never share a database with it.
        if (await db.Organizations.AnyAsync(o => o.Slug == "solretor-demo", ct))
        {
            throw new InvalidOperationException(
                "Este banco contém o restaurante de demonstração (solretor-demo), cujas senhas são públicas. " +
                "Uma instalação real usa um banco próprio: aponte ConnectionStrings:Mesa para um banco novo, " +
                "ou ligue Solretor:Demo=true para rodar como demonstração.");
        }
    }
}
