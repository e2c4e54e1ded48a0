using System;

namespace Solretor.Licensing;

/// <summary>Converte o estado da licença para a forma textual.</summary>
public static class LicenseStateNames
{
    /// <summary>A forma textual do estado.</summary>
    public static string ToWire(this LicenseState state) => state switch
    {
        LicenseState.Missing => "MISSING",
        LicenseState.Invalid => "INVALID",
        LicenseState.Trial => "TRIAL",
        LicenseState.Valid => "VALID",
        LicenseState.ExpiringSoon => "EXPIRING_SOON",
        LicenseState.Grace => "GRACE",
        LicenseState.Restricted => "RESTRICTED",
        LicenseState.Blocked => "BLOCKED",
        LicenseState.Demo => "DEMO",
        LicenseState.Unlicensed => "UNLICENSED",
        _ => throw new ArgumentOutOfRangeException(nameof(state)),
    };
}
