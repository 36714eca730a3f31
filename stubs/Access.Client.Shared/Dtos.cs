// Stand-in for the maker's Access.Client.Shared.Dtos: the user activity records the web app stores
// and sends to the link client.
namespace Access.Client.Shared.Dtos;

public class UserActivityDetailsDto
{
    public UserActivityAccessDetails? Access { get; set; }
    public UserActivityShipApiDetails? ShipApi { get; set; }
}

public class UserActivityAccessDetails
{
    public string Status { get; set; } = "";
    public string? FailureReason { get; set; }
}

public class UserActivityShipApiDetails
{
    public string Arguments { get; set; } = "";
    public string Description { get; set; } = "";
}

public class UserActivityUserDto
{
    public long? Id { get; set; }
    public string Email { get; set; } = "";
    public long? OriginId { get; set; }
    public string? OriginEmail { get; set; }
}

public class LinkTransferUserActivityDto
{
    public DateTime Timestamp { get; set; }
    public string? ClientId { get; set; }
    public string? ApplicationDisplayName { get; set; }
    public UserActivityUserDto User { get; set; } = new();
    public bool IsOAuth { get; set; }
    public UserActivityDetailsDto? Details { get; set; }
}
