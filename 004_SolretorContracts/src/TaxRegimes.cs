namespace Solretor.Contracts;

/// <summary>
/// Regime tributario da empresa prestadora. Enxuto de proposito: tudo que o app
/// usa e tres niveis (Simples sem excesso, Simples com excesso de sublimite,
/// regime normal). Anexos, fator "r" e calculo efetivo por faixa so importariam
/// se calculassemos o imposto, o que NAO fazemos (ver projeto de nota fiscal).
/// </summary>
public static class TaxRegimes
{
    /// <summary>
    /// Unlike the other codes these are integers, so renumbering changes what each stored or sent
    /// number means.
    /// </summary>
    public const int SimplesNacional = 1;
    public const int SimplesExcess = 2;
    public const int Normal = 3;
}
