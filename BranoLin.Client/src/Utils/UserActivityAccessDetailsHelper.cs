/*
 * Produces the activity-detail records for login outcomes and hire requests; each call or property
 * read returns a new DTO with only one detail section filled in.
 */
using System.Text.Json;
using Access.Client.Shared;
using Access.Client.Shared.Dtos;

namespace BranoLin.Client.Utils;

public static class UserActivityAccessDetailsHelper
{
	public static UserActivityDetailsDto Failed(string message)
	{
		return new UserActivityDetailsDto
		{
			Access = new UserActivityAccessDetails
			{
				Status = "Failed login",
				FailureReason = message
			},
		};
	}

	/// <summary>
	/// A property rather than a field, so each read yields a fresh object that callers may modify.
	/// </summary>
	public static UserActivityDetailsDto Success
	{
		get
		{
			return new UserActivityDetailsDto
			{
				Access = new UserActivityAccessDetails
				{
					Status = "Successful login"
				},
			};
		}
	}

	public static UserActivityDetailsDto HireRequested(RegisterHireReply hireDto)
	{
		// Hire dates and status are stored together as one JSON string, not as separate fields.
		return new UserActivityDetailsDto
		{
			ShipApi = new UserActivityShipApiDetails
			{
				Arguments = JsonSerializer.Serialize(new
				{
					FromDate = hireDto.FromDate.ToDateTime(),
					ToDate = hireDto.ToDate.ToDateTime(),
					Status = hireDto.Status.ToString(),
				}),
				Description = "Sign-on request for user created",
			},
		};
	}
}
