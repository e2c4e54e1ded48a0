using System.Security.Cryptography;
using System.Text;
using Solretor.Api.Hosting;

namespace Solretor.Api.Modules.Tenancy;

// O servidor arranca sem organização e fica atendendo à espera de um restaurante e um usuário.
// Um código de uso único assina essa configuração: sem ele, alguém na mesma rede criaria para si
// uma matriz com a senha que quisesse. O código sai por um arquivo na pasta de dados e pelo log.
public sealed class SetupGate
{
    public const string FileName = "setup-code.txt";
    /// <summary>
    /// After this many wrong attempts the code is replaced, which caps guessing against any single
    /// code.
    /// </summary>
    public const int MaxFailures = 10;

    // Sem as letras e os dígitos que se confundem (I, L, O, 0, 1).
    private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    private readonly ServerPaths paths;
    private readonly ILogger<SetupGate> log;
    /// <summary>
    /// Guards code and failures, since concurrent setup requests can call Accepts, Open and Close.
    /// </summary>
    private readonly Lock sync = new();
    private string? code;
    private int failures;

    public SetupGate(ServerPaths paths, ILogger<SetupGate> log)
    {
        this.paths = paths;
        this.log = log;
    }

    public string FilePath => Path.Combine(paths.DataDirectory, FileName);

    public bool Required { get { using (sync.EnterScope()) return code is not null; } }

    public void Open()
    {
        using var guard = sync.EnterScope();
        // Each Open draws a new code and resets the failure count, so older codes stop working.
        code = Draw();
        failures = 0;
        Directory.CreateDirectory(paths.DataDirectory);
        File.WriteAllText(FilePath, code + Environment.NewLine);
        if (!OperatingSystem.IsWindows())
        {
            // Fora do Windows, só o dono do arquivo pode lê-lo.
            File.SetUnixFileMode(FilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        log.LogWarning(
            "Instalação sem restaurante. Abra o Solretor e faça a configuração inicial com o código {SetupCode} (também em {SetupCodeFile}).",
            code, FilePath);
    }

    public void Close()
    {
        using var guard = sync.EnterScope();
        code = null;
        // The file is deleted as well so a used code does not stay on disk.
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }

    public bool Accepts(string candidate)
    {
        using var guard = sync.EnterScope();
        // Once closed, every candidate is rejected, including an empty one.
        if (code is null) return false;

        // Both sides are normalized, so "abcd-efgh" matches "ABCD-EFGH". The fixed-time compare
        // gives no timing hint about how many characters matched.
        var expected = Encoding.ASCII.GetBytes(Normalize(code));
        var actual = Encoding.ASCII.GetBytes(Normalize(candidate));
        if (CryptographicOperations.FixedTimeEquals(actual, expected)) return true;

        if (++failures >= MaxFailures)
        {
            log.LogWarning("Código de configuração errado {Failures} vezes; um novo código foi gerado.", failures);
            // Open is re-entered while the lock is held; Lock allows recursive entry by the same
            // thread.
            Open();
        }
        return false;
    }

    private static string Normalize(string value) =>
        new(value.ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());

    private static string Draw()
    {
        // 8 characters from a 31-symbol alphabet give about 8.5e11 possible codes, shown as
        // XXXX-XXXX.
        Span<char> chars = stackalloc char[8];
        for (var i = 0; i < chars.Length; i++)
        {
            chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        }
        return $"{chars[..4]}-{chars[4..]}";
    }
}
