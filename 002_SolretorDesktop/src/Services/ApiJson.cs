using System.Text.Json;
using System.Text.Json.Serialization;

namespace Solretor.Desktop.Services;

/// <summary>
/// Shared serializer settings. Derived option sets copy Options when they are built, so later edits
/// to Options do not reach them.
/// </summary>
internal static class ApiJson
{
    /// <summary>
    /// Padrão web (camelCase, leitura sem diferenciar maiúsculas) e nulos omitidos na escrita.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Para o relatório que um humano lê.</summary>
    public static readonly JsonSerializerOptions Indented = new(Options) { WriteIndented = true };

    /// <summary>
    /// Igual a <see cref="Options"/>, mas escreve os nulos explicitamente — para quando o servidor
    /// precisa ver o campo nulo no corpo.
    /// </summary>
    public static readonly JsonSerializerOptions WithNulls = new(Options)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };
}
