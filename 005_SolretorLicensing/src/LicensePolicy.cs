using System.Collections.Generic;

namespace Solretor.Licensing;

/// <summary>
/// As regras do produto sobre o relógio, o teste, a graça após o vencimento e a troca de
/// hardware. Isolado do ASP.NET e da leitura de relógio: é pura o bastante para ser testada
/// fora do tempo, que é onde quebra o código que diz respeito a calendário.
/// </summary>
public static class LicensePolicy
{
    /// <param name="effectiveNow">
    /// O horário pelo qual a licença é avaliada.
    /// </param>
    /// <param name="clockRollbackDetected">
    /// O relógio da máquina andou para trás em relação ao horário já conhecido. A licença é
    /// avaliada pelo maior horário já observado, e um aviso é acrescentado.
    /// </param>
    public static LicenseEvaluation Evaluate(
        LicenseVerification? verification,
        LicenseContext context,
        DateTimeOffset effectiveNow,
        bool clockRollbackDetected,
        LicensePolicyOptions? options = null)
    {
        // Without options, the defaults apply.
        options ??= new LicensePolicyOptions();
        var warnings = new List<string>();

        // The warning is added before any return, so every outcome, even Blocked or Demo, carries
        // it.
        if (clockRollbackDetected)
        {
            warnings.Add("O relógio do servidor voltou no tempo. A licença é avaliada pelo maior horário já observado.");
        }

        // Only a missing licence leads to demo or trial. A licence that is present but fails
        // verification is blocked below and never falls back to trial.
        if (verification is null)
        {
            return Trial(context, effectiveNow, options, warnings);
        }

        if (!verification.IsValid || verification.Payload is null)
        {
            return new LicenseEvaluation(LicenseState.Blocked, false,
                $"Licença inválida: {verification.Failure}.", null, false, warnings);
        }

        var payload = verification.Payload;

        // Uma licença não é intercambiável: o arquivo dentro diz de quem é.
        if (payload.Installation.Id != context.InstallationId)
        {
            return new LicenseEvaluation(LicenseState.Blocked, false,
                "Licença emitida para outra instalação.", null, false, warnings);
        }

        // Organisation is compared only when the context knows its own organisation.
        if (context.OrganizationId is { } organizationId && payload.Organization.Id != organizationId)
        {
            return new LicenseEvaluation(LicenseState.Blocked, false,
                "Licença emitida para outra organização.", null, false, warnings);
        }

        // NotBefore com pequena tolerância de fuso, para não barrar uma licença válida por
        // diferença de relógio entre máquinas.
        if (effectiveNow < payload.NotBefore.AddHours(-options.NotBeforeToleranceHours))
        {
            return new LicenseEvaluation(LicenseState.Blocked, false,
                "Licença ainda não vigente. Verifique a data e a hora do servidor.", null, false, warnings);
        }

        // Hardware: trocou de máquina. Não bloqueia de imediato — abre um prazo e avisa para
        // reativar a licença.
        var hardwareMismatch = payload.Installation.Fingerprint is not null &&
            !string.Equals(payload.Installation.Fingerprint, context.Fingerprint, StringComparison.OrdinalIgnoreCase);

        var hardwareRestricted = false;
        if (hardwareMismatch)
        {
            // Without a stored first-mismatch time, the period starts from now and cannot run out.
            // With HardwareGraceDays 7 and a mismatch first seen on day D, restriction starts
            // after D+7.
            var deadline = (context.HardwareMismatchSince ?? effectiveNow)
                .AddDays(options.HardwareGraceDays);
            // Strictly after: exactly at the deadline the installation is not yet restricted.
            hardwareRestricted = effectiveNow > deadline;
            warnings.Add(hardwareRestricted
                ? "O servidor mudou de hardware e o prazo para reativar terminou."
                : $"O servidor mudou de hardware. Reative a licença até {deadline:dd/MM/yyyy}.");
        }

        // Grace counts from expiry: expiry on day D with GraceDays 15 allows normal use until
        // D+15.
        var deadlineForUse = payload.ExpiresAt.AddDays(payload.GraceDays);

        LicenseState state;
        var message = "";

        // Both limits are inclusive: at exactly ExpiresAt the licence is still in force, and at
        // deadlineForUse it is still in grace.
        if (effectiveNow <= payload.ExpiresAt)
        {
            var remaining = payload.ExpiresAt - effectiveNow;
            if (remaining <= TimeSpan.FromDays(options.ExpiringSoonDays))
            {
                state = LicenseState.ExpiringSoon;
                // Rounded up: 0.5 days left shows 1 day, and 1.2 days shows 2.
                message = $"Licença vence em {Math.Max(0, (int)Math.Ceiling(remaining.TotalDays))} dia(s).";
            }
            else
            {
                state = LicenseState.Valid;
                message = "Licença válida.";
            }
        }
        else if (effectiveNow <= deadlineForUse)
        {
            state = LicenseState.Grace;
            message = $"Licença vencida. Operação normal até {deadlineForUse:dd/MM/yyyy}; renove para evitar restrições.";
        }
        else
        {
            state = LicenseState.Restricted;
            message = "Licença vencida. Atendimentos e caixas já abertos podem ser concluídos; " +
                      "novos atendimentos estão bloqueados.";
        }

        // Hardware restriction overrides Valid, ExpiringSoon and Grace. If expiry already
        // restricted the licence, the expiry message is kept.
        if (hardwareRestricted && state != LicenseState.Restricted)
        {
            state = LicenseState.Restricted;
            message = "Hardware do servidor alterado. Reative a licença; o que já está aberto pode ser concluído.";
        }

        // Only these three states may open new service. Restricted and Blocked never can.
        var canSell = state is LicenseState.Valid or LicenseState.ExpiringSoon or LicenseState.Grace;

        return new LicenseEvaluation(state, canSell, message, deadlineForUse, hardwareMismatch, warnings);
    }

    private static LicenseEvaluation Trial(
        LicenseContext context, DateTimeOffset effectiveNow, LicensePolicyOptions options, List<string> warnings)
    {
        // Demo is checked first and ignores any trial dates.
        if (context.DemoMode)
        {
            return new LicenseEvaluation(LicenseState.Demo, true,
                "Demonstração: todos os recursos liberados, sem prazo e sem licença.", null, false, warnings);
        }

        // A trial needs a start date and a positive TrialDays. Otherwise the installation is
        // unlicensed, not restricted.
        if (context.TrialStartedAt is not { } started || options.TrialDays <= 0)
        {
            return new LicenseEvaluation(LicenseState.Unlicensed, false,
                "Nenhuma licença instalada. Ative online ou importe o arquivo de licença.", null, false, warnings);
        }

        var end = started.AddDays(options.TrialDays);
        if (effectiveNow > end)
        {
            return new LicenseEvaluation(LicenseState.Restricted, false,
                $"O teste de {options.TrialDays} dias terminou em {end:dd/MM/yyyy}. " +
                "Atendimentos e caixas já abertos podem ser concluídos; para abrir novos, ative uma licença.",
                end, false, warnings);
        }

        // Rounded up: 30 hours left gives 2 days, and anything under 24 hours gives 1, the
        // last-day message. At exactly the end instant this is 0.
        var daysLeft = Math.Max(0, (int)Math.Ceiling((end - effectiveNow).TotalDays));
        return new LicenseEvaluation(LicenseState.Trial, true,
            daysLeft == 1
                ? "Último dia do teste. Ative uma licença para continuar abrindo atendimentos."
                : $"Teste gratuito: {daysLeft} dias restantes.",
            end, false, warnings);
    }
}
