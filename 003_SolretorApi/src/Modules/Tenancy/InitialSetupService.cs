using System.Globalization;
using System.Text;
using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Cash;
using Solretor.Api.Modules.Licensing;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Tenancy;

// A configuração inicial é o primeiro uso do Solretor: cria a matriz, a primeira casa e o usuário que administra.
public sealed class InitialSetupService(
    MesaDbContext db, Provisioning provisioning, SetupGate gate, AuditWriter audit,
    LicenseService license, InstallationKeys keys)
{
    // Uma configuração de cada vez, no banco inteiro.
    private const long SetupLock = 71795836473935L;

    public async Task<InitialSetupResponse> RunAsync(InitialSetupRequest request, CancellationToken ct)
    {
        // Cheap early exit before the code check, so failures are counted only while setup is
        // open.
        if (!gate.Required)
        {
            throw new ConflictException("setup_done", "Este servidor já foi configurado. Entre com seu usuário e senha.");
        }
        if (!gate.Accepts(request.SetupCode))
        {
            throw new BusinessRuleException(
                "setup_code_invalid",
                "Código de configuração incorreto. Ele está no arquivo setup-code.txt, na pasta de dados do servidor, e no log do servidor.");
        }

        var name = request.RestaurantName.Trim();
        var unitName = request.UnitName.Trim();
        var slug = Slug(name);

        await using var transaction = await db.Database.BeginTransactionAsync(ct);
        // Serializes concurrent setups; the second waits here and then sees the organization
        // below.
        await db.Database.ExecuteSqlRawAsync("select pg_advisory_xact_lock({0})", [SetupLock], ct);

        // Outro dispositivo pode ter configurado o servidor enquanto este esperava o formulário.
        if (await db.Organizations.AnyAsync(ct))
        {
            // Closes the gate so later requests fail fast with setup_done.
            gate.Close();
            throw new ConflictException("setup_done", "Este servidor já foi configurado. Entre com seu usuário e senha.");
        }

        var (organization, unit, owner) = await provisioning.ProvisionAsync(new ProvisionRequest(
            slug, name, name, "matriz", unitName,
            request.OwnerLogin, request.OwnerName.Trim(), request.OwnerPassword), ct);
        // A casa nova já nasce com o seu primeiro caixa, para o turno abrir no balcão.
        db.CashRegisters.Add(new CashRegister
        {
            Id = Guid.NewGuid(), OrganizationId = organization.Id, RestaurantUnitId = unit.Id,
            Code = "CX1", Name = "Caixa 1", CreatedAt = organization.CreatedAt,
        });

        audit.RecordAs(organization.Id, unit.Id, owner.Id, owner.Subject, "CREATE",
            nameof(Organization), organization.Id, "Configuração inicial", null,
            new { organization.TradeName, unit.Name, Account = request.OwnerLogin });

        // One save covers the provisioned entities and the audit row, so both commit together.
        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        // Disposed explicitly so the gate and license steps below run after the transaction has
        // ended.
        await transaction.DisposeAsync();

        // Fora da transação: fecha o portão e relê a licença.
        gate.Close();
        await license.RefreshAsync(ct);

        // A chave de recuperação vai na resposta da configuração.
        return new InitialSetupResponse(name, unitName, request.OwnerLogin, keys.IssueRecoveryKey());
    }

    // "Padaria do Zé" vira "padaria-do-ze".
    public static string Slug(string name)
    {
        var buffer = new StringBuilder();
        foreach (var character in name.Normalize(NormalizationForm.FormD))
        {
            // Dropping marks after FormD decomposition turns "é" into "e". Any other
            // non-ASCII-alphanumeric character becomes a dash.
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark) continue;
            buffer.Append(char.IsAsciiLetterOrDigit(character) ? char.ToLowerInvariant(character) : '-');
        }
        // Collapses runs of dashes and trims leading and trailing ones.
        var slug = string.Join('-', buffer.ToString().Split('-', StringSplitOptions.RemoveEmptyEntries));
        // Capped at 60 characters, with any dash left at the cut removed. A name with no usable
        // characters yields "restaurante".
        slug = slug.Length > 60 ? slug[..60].TrimEnd('-') : slug;
        return slug.Length == 0 ? "restaurante" : slug;
    }
}

public static class InitialSetupEndpoints
{
    // Anônimo por desenho: sem organização e sem usuário não há quem entre.
    public static void MapInitialSetup(this RouteGroupBuilder publicApi)
    {
        // Limited by the "login" rate policy, alongside the gate's own failure cap.
        publicApi.MapPost("/setup",
                async ([FromBody] InitialSetupRequest request, InitialSetupService setup, CancellationToken ct)
                    => await setup.RunAsync(request, ct))
            .Validate<InitialSetupRequest>()
            .RequireRateLimiting("login")
            .WithTags("System");
    }
}
