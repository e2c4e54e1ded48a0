/*
 * Turns server codes, amounts, counts, dates, durations and sizes into the Portuguese text the
 * screens show. Most label methods send the code through Of, which supplies the placeholder for an
 * absent code and the raw code for an unmatched one, so each switch only lists the codes it knows
 * and returns null for the rest. The number, date and size formatters use the pt-BR culture held
 * in Br, so decimals get a comma. Every member is static and no state is kept between calls.
 */
using System.Globalization;
using Solretor.Contracts;
using Solretor.Licensing;

namespace Solretor.Desktop.Services;

/// <summary>
/// Textos em português para os códigos que o servidor manda (<c>OPEN</c>, <c>PIX</c>,
/// <c>EXPIRING_SOON</c> …) e para datas, durações e quantidades. Um código desconhecido aparece
/// como veio — uma versão nova do servidor nunca deixa um campo em branco — e um valor ausente
/// aparece como "—".
/// </summary>
public static class Labels
{
    /// <summary>O que as telas mostram no lugar de um valor ausente.</summary>
    public const string Missing = "—";

    /// <summary>
    /// Shared by Percent, Bytes, DateTime and Time, so all of them write the decimal mark as a
    /// comma and dates day first.
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// A null, empty or whitespace-only code gives Missing without calling the lambda. A known code
    /// gives its label. When the lambda's default arm returns null, the code itself is shown, so
    /// "NEW_STATE" reads "NEW_STATE". The code is not trimmed, so " OPEN" falls to that default and
    /// shows with its space.
    /// </summary>
    private static string Of(string? code, Func<string, string?> label) =>
        string.IsNullOrWhiteSpace(code) ? Missing : label(code) ?? code;

    // ---- atendimento, pedidos e conta ------------------------------------------------------------

    public static string SessionStatus(string? status) => Of(status, s => s switch
    {
        SessionStatuses.Open => "Aberto",
        SessionStatuses.AwaitingPayment => "Conta pedida",
        SessionStatuses.Closed => "Fechado",
        SessionStatuses.Cancelled => "Cancelado",
        _ => null,
    });

    public static string OrderItemStatus(string? status) => Of(status, s => s switch
    {
        OrderStatuses.Draft => "Não enviado",
        OrderStatuses.Submitted => "Enviado",
        OrderStatuses.InPreparation => "Em preparo",
        OrderStatuses.Ready => "Pronto",
        OrderStatuses.Delivered => "Entregue",
        OrderStatuses.Cancelled => "Cancelado",
        _ => null,
    });

    /// <summary>
    /// Matches plain string literals rather than contract constants. A string switch compares
    /// ordinally and case-sensitively, so "open" is shown as it came.
    /// </summary>
    public static string BillStatus(string? status) => Of(status, s => s switch
    {
        "OPEN" => "Aberta",
        "CLOSED" => "Fechada",
        "CANCELLED" => "Cancelada",
        _ => null,
    });

    /// <summary>
    /// Mixes contract constants with a literal code. "SERVICE_FEE" is also listed in
    /// CashMovementKind, where it gets a different label.
    /// </summary>
    public static string AdjustmentKind(string? kind) => Of(kind, k => k switch
    {
        AdjustmentKinds.Discount => "Desconto",
        AdjustmentKinds.Surcharge => "Acréscimo",
        "SERVICE_FEE" => "Taxa de serviço",
        _ => null,
    });

    public static string SplitMethod(string? method) => Of(method, m => m switch
    {
        SplitMethods.Equal => "partes iguais",
        SplitMethods.ByItem => "por item",
        SplitMethods.ByTab => "por comanda",
        SplitMethods.ByAmount => "por valor",
        _ => null,
    });

    // ---- pagamentos e caixa ----------------------------------------------------------------------

    public static string PaymentMethod(string? method) => Of(method, m => m switch
    {
        PaymentMethods.Cash => "Dinheiro",
        PaymentMethods.Pix => "Pix",
        PaymentMethods.Debit => "Débito",
        PaymentMethods.Credit => "Crédito",
        PaymentMethods.Voucher => "Vale-refeição",
        PaymentMethods.Courtesy => "Cortesia",
        "CHANGE" => "Troco",
        _ => null,
    });

    public static string PaymentStatus(string? status) => Of(status, s => s switch
    {
        "CAPTURED" => "Recebido",
        "REFUNDED" => "Estornado",
        "VOIDED" => "Anulado",
        _ => null,
    });

    public static string ChargeStatus(string? status) => Of(status, s => s switch
    {
        ChargeStatuses.Pending => "Aguardando",
        ChargeStatuses.Approved => "Aprovada",
        ChargeStatuses.Declined => "Recusada",
        ChargeStatuses.Failed => "Falhou",
        ChargeStatuses.Cancelled => "Cancelada",
        ChargeStatuses.Expired => "Expirada",
        ChargeStatuses.Unapplied => "Não aplicada",
        _ => null,
    });

    public static string CardBrand(string? brand) => Of(brand, b => b switch
    {
        CardBrands.Visa => "Visa",
        CardBrands.Mastercard => "Mastercard",
        CardBrands.Elo => "Elo",
        CardBrands.Amex => "American Express",
        CardBrands.Hipercard => "Hipercard",
        CardBrands.Diners => "Diners Club",
        CardBrands.Other => "Outra bandeira",
        _ => null,
    });

    public static string CashSessionStatus(string? status) => Of(status, s => s switch
    {
        "OPEN" => "Aberto",
        "CLOSED" => "Fechado",
        _ => null,
    });

    /// <summary>
    /// Only these eight codes get a label. Any other movement kind shows its raw code through Of.
    /// </summary>
    public static string CashMovementKind(string? kind) => Of(kind, k => k switch
    {
        "OPENING" => "Abertura",
        "SUPPLY" => "Suprimento",
        "WITHDRAWAL" => "Sangria",
        "PAYMENT" => "Recebimento",
        "REFUND" => "Estorno",
        "ADJUSTMENT" => "Ajuste",
        "SERVICE_FEE" => "Repasse da taxa de serviço",
        "COUVERT" => "Repasse do couvert",
        _ => null,
    });

    /// <summary>Sobra com sinal de mais, falta com sinal de menos: "+R$ 2,00 (sobra)".</summary>
    public static string Difference(long? cents) => cents switch
    {
        null => Missing,
        0 => Money.Format(0),
        > 0 => DifferenceShort(cents.Value) + " (sobra)",
        _ => DifferenceShort(cents.Value) + " (falta)",
    };

    /// <summary>A diferença só com o sinal: "+R$ 2,00", "-R$ 1,00", "R$ 0,00".</summary>
    public static string DifferenceShort(long cents) => cents switch
    {
        > 0 => "+" + Money.Format(cents),
        _ => Money.Format(cents),
    };

    public static string FiscalStatus(string? status) => Of(status, s => s switch
    {
        FiscalStatuses.Pending => "Pendente",
        FiscalStatuses.Authorized => "Autorizada",
        FiscalStatuses.Rejected => "Rejeitada",
        FiscalStatuses.Cancelled => "Cancelada",
        FiscalStatuses.Contingency => "Em contingência",
        _ => null,
    });

    // ---- pessoas ---------------------------------------------------------------------------------

    public static string Role(string? role) => Of(role, r => r switch
    {
        RoleCodes.Owner => "Proprietário",
        RoleCodes.Manager => "Gerente",
        RoleCodes.Waiter => "Garçom",
        RoleCodes.Cashier => "Caixa",
        RoleCodes.WaiterCashier => "Garçom e caixa",
        RoleCodes.Kitchen => "Cozinha",
        _ => null,
    });

    /// <summary>
    /// Only exactly 1 takes the singular, so 0 reads "0 pessoas" and a negative count passes
    /// through as written.
    /// </summary>
    public static string People(int count) => count == 1 ? "1 pessoa" : $"{count} pessoas";

    /// <summary>
    /// Telefone brasileiro com DDD: "(11) 98765-4321" ou "(11) 3456-7890". Outro formato aparece
    /// como foi digitado; nenhum telefone dá null, para a linha que junta os dados pular o campo.
    /// </summary>
    public static string? Phone(string? phone)
    {
        // Unlike the Of-based labels, an absent phone gives null rather than Missing, so a caller
        // joining contact details can leave the field out entirely.
        if (string.IsNullOrWhiteSpace(phone))
        {
            return null;
        }

        // Keeps only ASCII digits, so punctuation and spaces are ignored. "(11) 98765-4321" and
        // "11987654321" both reduce to the same 11 digits.
        var digits = new string(phone.Where(char.IsAsciiDigit).ToArray());
        // The digit count picks the layout. With 11 digits, "11987654321" becomes "(11)
        // 98765-4321". With 10, "1134567890" becomes "(11) 3456-7890". Any other count falls to
        // the trimmed original, so "+55 11 98765-4321" (13 digits) is shown as typed.
        return digits.Length switch
        {
            11 => $"({digits[..2]}) {digits[2..7]}-{digits[7..]}",
            10 => $"({digits[..2]}) {digits[2..6]}-{digits[6..]}",
            _ => phone.Trim(),
        };
    }

    // ---- servidor e licença ----------------------------------------------------------------------

    public static string Mode(string? mode) => Of(mode, m => m switch
    {
        "LOCAL" => "Servidor no restaurante",
        "CLOUD" => "Servidor na nuvem",
        _ => null,
    });

    public static string LicenseState(string? state) => Of(state, s => s switch
    {
        "MISSING" => "Sem licença",
        "INVALID" => "Licença inválida",
        "TRIAL" => "Período de avaliação",
        "VALID" => "Válida",
        "EXPIRING_SOON" => "Vence em breve",
        "GRACE" => "Vencida, em carência",
        "RESTRICTED" => "Restrita",
        "BLOCKED" => "Bloqueada",
        "DEMO" => "Demonstração",
        "UNLICENSED" => "Não licenciada",
        _ => null,
    });

    /// <summary>
    /// Os módulos extras liberados: no período de avaliação todos; fora dele, os que a licença
    /// declara.
    /// </summary>
    public static string ExtraModules(string? state, IReadOnlyList<string>? modules)
    {
        // In TRIAL the whole LicenseModules.Extras list is used, whatever the licence declares.
        // Otherwise the declared modules are filtered to those that are extras, compared
        // ordinally. This keeps the declared order and any repeats, and drops unknown names. A
        // null list counts as empty.
        var extras = state == "TRIAL"
            ? LicenseModules.Extras
            : (modules ?? []).Where(m => LicenseModules.Extras.Contains(m, StringComparer.Ordinal)).ToList();
        // No extras gives "Nenhum". Otherwise each module's display name is joined with ", ".
        return extras.Count == 0 ? "Nenhum" : string.Join(", ", extras.Select(LicenseModules.DisplayName));
    }

    /// <summary>
    /// Two server spellings map to each label, so either vocabulary reads the same on screen.
    /// </summary>
    public static string InternetStatus(string? status) => Of(status, s => s switch
    {
        "ONLINE" or "AVAILABLE" => "Conectado",
        "OFFLINE" or "UNAVAILABLE" => "Sem internet",
        "UNKNOWN" or "NOT_CHECKED" => "Não verificado",
        "DISABLED" => "Verificação desligada",
        _ => null,
    });

    public static string DiskEncryption(string? state) => Of(state, s => s switch
    {
        DiskEncryptionStates.Encrypted => "Disco criptografado",
        DiskEncryptionStates.NotEncrypted => "Disco sem criptografia",
        DiskEncryptionStates.Unknown => "Não verificado",
        _ => null,
    });

    public static string Comparison(string? comparison) => Of(comparison, c => c switch
    {
        ReportComparisons.SameWeekdayAverage => "média do mesmo dia da semana",
        ReportComparisons.PreviousWeek => "semana anterior",
        ReportComparisons.PreviousSevenDays => "7 dias anteriores",
        ReportComparisons.PreviousMonth => "mês anterior",
        _ => null,
    });

    public static string YesNo(bool value) => value ? "Sim" : "Não";

    // ---- números, datas e durações ---------------------------------------------------------------

    /// <summary>Uma taxa (fração) como percentual: 0,1 → "10%", 0,125 → "12,5%".</summary>
    public static string Percent(decimal rate) => (rate * 100m).ToString("0.##", Br) + "%";

    /// <summary>Um tamanho de arquivo ou de disco: "812 B", "3,4 MB", "1,2 GB"; ausente "—".</summary>
    public static string Bytes(long? size)
    {
        // A null size returns the placeholder before any scaling.
        if (size is not { } bytes)
        {
            return Missing;
        }

        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = 0;
        // Divides by 1024 while the magnitude is at least 1024 and a larger unit remains. Math.Abs
        // lets negative sizes scale too. Beyond 1024 TB the value stays in TB, e.g. "2048 TB".
        while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
        {
            // For example, 3 565 158 bytes becomes 3481.6 KB and then about 3.4 MB, printed as
            // "3,4 MB".
            value /= 1024;
            unit++;
        }

        // Below 1024 the exact integer is printed in bytes. Above, "0.#" gives one decimal with a
        // pt-BR comma and drops a zero tenth, so 1024 prints "1 KB".
        return unit == 0 ? $"{bytes} B" : value.ToString("0.#", Br) + " " + units[unit];
    }

    /// <summary>Data e hora locais, "31/01/2025 14:05".</summary>
    public static string DateTime(DateTimeOffset? at) =>
        at is { } value ? value.ToLocalTime().ToString("dd/MM/yyyy HH:mm", Br) : Missing;

    /// <summary>Só a hora local, "14:05".</summary>
    public static string Time(DateTimeOffset? at) =>
        at is { } value ? value.ToLocalTime().ToString("HH:mm", Br) : Missing;

    /// <summary>Uma espera ou um tempo de preparo: "45 s", "12 min", "1 h 05 min".</summary>
    public static string Seconds(long seconds)
    {
        // A negative time is clamped to zero, so it reads "0 s".
        if (seconds < 0)
        {
            seconds = 0;
        }

        // Integer division truncates instead of rounding. 150 s gives "2 min". 3900 s gives 1 h,
        // and 300 s left over gives 5 min, so "1 h 05 min", with minutes padded to two digits only
        // in the hour form.
        return seconds switch
        {
            < 60 => $"{seconds} s",
            < 3600 => $"{seconds / 60} min",
            _ => $"{seconds / 3600} h {seconds % 3600 / 60:00} min",
        };
    }

    /// <summary>Um tempo longo, como o servidor ligado: "3 d 4 h", "2 h 05 min", "7 min".</summary>
    public static string Duration(TimeSpan duration)
    {
        // A negative duration is clamped to zero, so the result reads "0 min".
        if (duration < TimeSpan.Zero)
        {
            duration = TimeSpan.Zero;
        }

        // From one full day on, only days and the leftover hours show. 3 days, 4 h and 30 min
        // reads "3 d 4 h", and the minutes are dropped.
        if (duration.TotalDays >= 1)
        {
            return $"{(int)duration.TotalDays} d {duration.Hours} h";
        }

        // TotalHours is truncated to an int. Under an hour the minutes are unpadded and seconds
        // are dropped, so 7 min 50 s reads "7 min" and 40 s reads "0 min".
        return duration.TotalHours >= 1
            ? $"{(int)duration.TotalHours} h {duration.Minutes:00} min"
            : $"{duration.Minutes} min";
    }
}
