using System;
using System.Reflection;

namespace Solretor.Desktop.Services;

/// <summary>Quem eu sou, na moeda do suporte: versão, máquina e onde as configurações estão.</summary>
public sealed record ClientInfo(string AppVersion, string MachineName, string SettingsPath, Guid ClientId)
{
    /// <summary>
    /// A versão informativa do assembly, sem o sufixo <c>+&lt;sha&gt;</c>; na falta dela, a versão do
    /// assembly em três partes.
    /// </summary>
    public static string CurrentVersion
    {
        get
        {
            // For example, "1.4.2+abc123" becomes "1.4.2".
            var informational = typeof(ClientInfo).Assembly
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion
                ?.Split('+')[0]; // o sha do commit fica de fora
            if (!string.IsNullOrEmpty(informational))
            {
                return informational;
            }

            // ToString(3) throws if the version has fewer than three parts.
            return typeof(ClientInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        }
    }

    /// <summary>
    /// Se a versão atual é anterior à mínima. Mínima vazia ou versões ilegíveis não contam como antigas.
    /// </summary>
    public static bool IsOlderThan(string current, string minimum) =>
        !string.IsNullOrWhiteSpace(minimum)
        && Version.TryParse(StripSuffix(current), out var version)
        && Version.TryParse(StripSuffix(minimum), out var floor)
        && version < floor;

    /// <summary>
    /// Pre-release and build tags are dropped before parsing, so "1.4.0-beta" compares as 1.4.0.
    /// </summary>
    private static string StripSuffix(string version) => version.Split('-', '+')[0];
}
