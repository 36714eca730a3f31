using BranoLin.Client.Data;

namespace BranoLin.Client.Domain;

/// <summary>
/// One sign-in or ship API action of a user; Details is UserActivityDetailsDto as JSON.
/// </summary>
public class UserActivity
{
    public long Id { get; set; }
    public string Details { get; set; } = "";
    public DateTime Timestamp { get; set; }
    public UserActivityUser User { get; set; } = new();
    public bool IsOAuth { get; set; }
    public AccessApplication? Application { get; set; }
}

/// <summary>
/// The account acted as, and the personal account that chose it when they differ.
/// </summary>
public class UserActivityUser
{
    public long? Id { get; set; }
    public string Email { get; set; } = "";
    public long? OriginId { get; set; }
    public string? OriginEmail { get; set; }
    public bool IsPersonalLoginToStationaryAccount { get; set; }
}

/// <summary>
/// The account signed in with, kept between the sign-on pages.
/// </summary>
public class AccountDomain
{
    public long Id { get; set; }
    public string Email { get; set; } = "";
    public string Name { get; set; } = "";
    public bool RequiresHire { get; set; }
}

public class PasswordPolicy
{
    public string PasswordRegex { get; set; } = "";
}
