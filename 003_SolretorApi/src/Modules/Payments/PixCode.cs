/*
 * Builds Pix payment payloads as TLV text, where each field is an ID, a two-digit length and the
 * value, and turns them into QR module rows. Build nests the key and txid inside template fields,
 * cleans the name and city with Text, then appends a CRC over the whole string. NormalizeKey turns
 * user input into the canonical key form or an error message in Portuguese. Modules encodes a
 * finished payload as rows of '0' and '1'.
 */
using System.Globalization;
using System.Text;

namespace Solretor.Api.Modules.Payments;

public static class PixCode
{
    public const int MaxKeyLength = 77;
    public const int MaxNameLength = 25;
    public const int MaxCityLength = 15;
    public const int MaxTxidLength = 25;

    public static string Build(string key, string merchantName, string merchantCity, long amountCents, string txid)
    {
        // Zero and negative amounts are rejected, so field 54 always holds a positive value.
        if (amountCents <= 0) throw new ArgumentOutOfRangeException(nameof(amountCents), "O valor do Pix deve ser positivo.");
        // With a 77-character key, field 26's value is 18 characters for the GUI subfield plus 4 +
        // 77 for the key, which is exactly the 99-character limit in Field.
        var merchantAccount = Field("00", "br.gov.bcb.pix") + Field("01", key);
        var payload = new StringBuilder()
            .Append(Field("00", "01"))
            .Append(Field("26", merchantAccount))
            .Append(Field("52", "0000"))
            .Append(Field("53", "986"))
            .Append(Field("54", Amount(amountCents)))
            .Append(Field("58", "BR"))
            .Append(Field("59", Text(merchantName, MaxNameLength)))
            .Append(Field("60", Text(merchantCity, MaxCityLength)))
            .Append(Field("62", Field("05", txid)))
            .Append("6304").ToString();
        // The CRC is computed over everything including the "6304" tag and is appended as four
        // uppercase hex digits.
        return payload + Crc16(payload).ToString("X4", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Splits cents into whole and fractional parts, so 12345 gives "123.45" and 5 gives "0.05".
    /// </summary>
    public static string Amount(long amountCents) =>
        (amountCents / 100).ToString(CultureInfo.InvariantCulture) + "." + (amountCents % 100).ToString("00", CultureInfo.InvariantCulture);

    public static string Text(string value, int max)
    {
        // FormD splits accented letters into a base letter plus combining marks, which the loop
        // drops, so "São Paulo" becomes "SAO PAULO".
        var normalized = value.Normalize(NormalizationForm.FormD);
        var cleaned = new StringBuilder();
        foreach (var c in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            // Any character outside ASCII letters, digits and " -.&" becomes a space.
            cleaned.Append(char.IsAsciiLetterOrDigit(c) || c is ' ' or '-' or '.' or '&' ? c : ' ');
        }
        // Splitting on spaces and rejoining collapses runs of spaces and trims both ends.
        var text = string.Join(' ', cleaned.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
        // Trimming again stops a cut from leaving a trailing space.
        return text.Length <= max ? text : text[..max].TrimEnd();
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, and only the first 25 are kept.
    /// </summary>
    public static string Txid(Guid chargeId) =>
        chargeId.ToString("N")[..MaxTxidLength].ToUpperInvariant();

    public static (string? Key, string? Error) NormalizeKey(string? input)
    {
        var value = input?.Trim() ?? "";
        if (value.Length == 0) return (null, "Informe a chave Pix.");
        if (value.Contains('@'))
        {
            value = value.ToLowerInvariant();
            // Checks that the address is at most 77 characters, that '@' is neither the first nor
            // the last character, and that there are no spaces.
            if (value.Length > MaxKeyLength || value.IndexOf('@') <= 0 || value.IndexOf('@') >= value.Length - 1 || value.Contains(' '))
                return (null, "O e-mail da chave Pix não é válido.");
            return (value, null);
        }
        // Only the hyphenated 36-character form is accepted, and it is rewritten in lowercase.
        if (Guid.TryParseExact(value, "D", out var uuid)) return (uuid.ToString("D"), null);
        var digits = new string(value.Where(char.IsAsciiDigit).ToArray());
        if (value.StartsWith('+'))
        {
            // 12 or 13 digits means 55, a two-digit area code and an 8- or 9-digit number.
            if (!digits.StartsWith("55", StringComparison.Ordinal) || digits.Length is not (12 or 13))
                return (null, "O celular da chave Pix deve ser escrito com +55, DDD e número.");
            return ("+" + digits, null);
        }
        // Dots, hyphens, slashes and spaces are allowed so that formatted input such as
        // "123.456.789-09" reaches the digit count check.
        if (value.Any(c => !char.IsAsciiDigit(c) && c is not ('.' or '-' or '/' or ' ')))
            return (null, "A chave Pix deve ser CPF, CNPJ, celular com +55, e-mail ou chave aleatória.");
        return digits.Length switch
        {
            11 when ValidCpf(digits) => (digits, null),
            11 => (null, "O CPF da chave Pix não é válido. Se for um celular, escreva com +55."),
            14 when ValidCnpj(digits) => (digits, null),
            14 => (null, "O CNPJ da chave Pix não é válido."),
            _ => (null, "A chave Pix deve ser CPF, CNPJ, celular com +55, e-mail ou chave aleatória.")
        };
    }

    public static IReadOnlyList<string> Modules(string payload)
    {
        using var generator = new QRCoder.QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCoder.QRCodeGenerator.ECCLevel.M);
        // Drops four modules from each edge of the matrix, so every row has size characters.
        var size = data.ModuleMatrix.Count - 8;
        var rows = new List<string>(size);
        for (var y = 4; y < data.ModuleMatrix.Count - 4; y++)
        {
            var row = new StringBuilder(size);
            for (var x = 4; x < data.ModuleMatrix[y].Length - 4; x++) row.Append(data.ModuleMatrix[y][x] ? '1' : '0');
            rows.Add(row.ToString());
        }
        return rows;
    }

    private static string Field(string id, string value)
    {
        // The length must fit in two digits, so values longer than 99 characters raise a business
        // rule error.
        if (value.Length > 99) throw new Solretor.ServiceDefaults.BusinessRuleException("pix_field_too_long", "A chave Pix é longa demais para o QR.");
        return id + value.Length.ToString("00", CultureInfo.InvariantCulture) + value;
    }

    public static ushort Crc16(string payload)
    {
        // Uses initial value 0xFFFF and polynomial 0x1021, with no bit reflection, over the UTF-8
        // bytes.
        ushort crc = 0xFFFF;
        foreach (var b in Encoding.UTF8.GetBytes(payload))
        {
            crc ^= (ushort)(b << 8);
            for (var i = 0; i < 8; i++) crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }

    private static bool ValidCpf(string digits)
    {
        static int CheckDigit(string body, int weight) {
            // Weights count down from 10 for the first check digit and from 11 for the second.
            var sum = body.Select((c, i) => (c - '0') * (weight - i)).Sum();
            var remainder = sum % 11;
            // Remainders 0 and 1 give check digit 0.
            return remainder < 2 ? 0 : 11 - remainder;
        }
        // Repeated digits such as 11111111111 satisfy both check digits, so they are rejected
        // here.
        if (digits.Distinct().Count() == 1) return false;
        return CheckDigit(digits[..9], 10) == digits[9] - '0' && CheckDigit(digits[..10], 11) == digits[10] - '0';
    }

    internal static bool ValidCnpj(string digits)
    {
        static int CheckDigit(string body, int[] weights) {
            var sum = body.Select((c, i) => (c - '0') * weights[i]).Sum();
            var remainder = sum % 11;
            return remainder < 2 ? 0 : 11 - remainder;
        }
        // The method checks the length itself, so callers other than NormalizeKey can pass any
        // string.
        if (digits.Length != 14 || digits.Distinct().Count() == 1) return false;
        int[] first = [5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2], second = [6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2];
        return CheckDigit(digits[..12], first) == digits[12] - '0' && CheckDigit(digits[..13], second) == digits[13] - '0';
    }
}
