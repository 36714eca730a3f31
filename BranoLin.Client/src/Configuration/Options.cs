namespace BranoLin.Client.Configuration;

/// <summary>
/// Section "UserActivityOptions": how many days activity is kept, and how many go in one batch to
/// the link client.
/// </summary>
public class UserActivityOptions
{
    public int RetentionCutoffDays { get; set; } = 30;
    public int LinkTransferTaskBatchSize { get; set; } = 100;
}

/// <summary>
/// Options the Worker takes; the client secrets come from the ship API.
/// </summary>
public class GetClientSecretsOptions
{
}
