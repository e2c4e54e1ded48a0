namespace Solretor.Api.Modules.Service;

/// Normaliza e valida os dados do hóspede de uma comanda.
public static class GuestContact
{
    /// Normaliza nome, telefone e documento; os campos inválidos voltam na lista de problemas. Telefone vira só dígitos tirando o 55 do Brasil; CPF, dígitos com dígitos verificadores conferidos.
    public static (string? Name, string? Phone, string? Document, List<(string Param, string Issue)> Problems) Normalize(string? name, string? phone, string? document)
    {
        var problems = new List<(string, string)>();
        // Runs of spaces collapse to one and the ends are trimmed; whitespace-only input becomes
        // null. Tabs and newlines are not separators here, so they stay inside the name.
        var cleanName = string.IsNullOrWhiteSpace(name) ? null : string.Join(' ', name.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        var cleanPhone = Digits(phone);
        // A 12- or 13-digit number starting with 55 loses that prefix, e.g. 5531999990000 becomes
        // 31999990000 (11 digits). Shorter numbers starting with 55 keep it, since 55 is then read
        // as the area code.
        if (cleanPhone?.Length is 12 or 13 && cleanPhone.StartsWith("55", StringComparison.Ordinal))
            cleanPhone = cleanPhone[2..];
        // Only 10 or 11 digits pass. An absent or digit-free phone gives null and raises no
        // problem.
        if (cleanPhone is not null && cleanPhone.Length is not (10 or 11))
            problems.Add(("customer.phone", "Telefone inválido. Informe o DDD e o número, por exemplo (31) 99999-0000."));

        var cleanDocument = Digits(document);
        // Any digits at all are checked as a CPF, so a wrong length is reported here as an invalid
        // CPF.
        if (cleanDocument is not null && !IsCpf(cleanDocument))
            problems.Add(("customer.document", "CPF inválido."));

        // The cleaned values come back even when problems were found, so callers must check the
        // list before saving.
        return (cleanName, cleanPhone, cleanDocument, problems);
    }

    /// Mascara um CPF para exibição: valores que não têm 11 dígitos voltam como null, sem CPF inteiro vazado.
    public static string? MaskDocument(string? cpf) =>
        cpf is { Length: 11 } ? $"•••.•••.{cpf[6..9]}-{cpf[9..]}" : null;

    private static string? Digits(string? value)
    {
        // Every character but ASCII 0-9 is dropped, so "(31) 9999-0000" becomes 3199990000.
        // Unicode digits from other scripts are dropped too.
        var digits = new string((value ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        return digits.Length > 0 ? digits : null;
    }

    private static bool IsCpf(string cpf)
    {
        // Eleven identical digits would pass the check-digit arithmetic, so they are rejected
        // first.
        if (cpf.Length != 11 || cpf.All(c => c == cpf[0]))
            return false;

        static int Dv(string cpf, int length)
        {
            var sum = 0;
            for (var i = 0; i < length; i++)
                sum += (cpf[i] - '0') * (length + 1 - i);
            var rest = sum * 10 % 11;
            // A remainder of 10 maps to check digit 0.
            return rest == 10 ? 0 : rest;
        }

        return Dv(cpf, 9) == cpf[9] - '0' && Dv(cpf, 10) == cpf[10] - '0';
    }
}
