using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

namespace BlobTransfer.DeDupStore;

/// <summary>
/// The standalone store server: DeDupStartup with the DeDup settings of appsettings.json.
/// </summary>
public static class Program
{
	public static void Main(string[] args)
	{
		Host.CreateDefaultBuilder(args)
			.ConfigureWebHostDefaults(webBuilder => webBuilder.UseStartup<DeDupStartup>())
			.Build()
			.Run();
	}
}
