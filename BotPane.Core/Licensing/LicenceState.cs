namespace BotPane.Core.Licensing;

public enum LicenceStateKind
{
    Trial,
    Active,
    GracePeriod,
    Expired,
    Revoked,
    Error,
    Free
}

/// <summary>
/// ExpiresAt is the end of the trial or of the licence, null when there is none.
/// </summary>
public sealed record LicenceState(LicenceStateKind Kind, string Label, string? Message = null, DateTimeOffset? ExpiresAt = null)
{
    public bool PermitsWork => Kind is LicenceStateKind.Trial or LicenceStateKind.Active or LicenceStateKind.GracePeriod;

    public bool IsFreeTier => !PermitsWork;
}
