/*
 * Carries one account's identity, credentials and a free-form map of extra user fields, with
 * string constants for field names kept alongside.
 */
using System.Diagnostics.CodeAnalysis;

namespace BranoLin.Client.Worker.Service.Domain;

public record AccountUserFieldDto
{
    public long Id
    {
        get;
        set;
    }

    public required string Email
    {
        get;
        set;
    }

    public required string Rank
    {
        get;
        set;
    }

    public required string Name
    {
        get;
        set;
    }

    public required string Password
    {
        get;
        set;
    }

    public Dictionary<string, string> UserFields
    {
        get;
        set;
    } = new();

    /// <summary>
    /// Returns null when the key is absent instead of throwing; lookups are case-sensitive because
    /// the dictionary uses the default comparer.
    /// </summary>
    public string? GetUserFieldValue(string key)
    {
        UserFields.TryGetValue(key, out var value);
        return value;
    }
}

/// <summary>
/// Compile-time constants, so callers embed the string values directly.
/// </summary>
public class AccountFieldTypes
{
    public const string Email = "email";
    public const string Name = "name";
    public const string Phone = "phone";
    public const string BusinessPhone = "businessPhone";
    public const string BusinessCellPhone = "businessCellPhone";
    public const string Company = "company";
    public const string Position = "position";
    public const string Department = "department";
    public const string Personalemail = "personalemail";
    public const string Firstname = "firstname";
    public const string Lastname = "lastname";
    public const string BusinessUnit = "businessUnit";
}
