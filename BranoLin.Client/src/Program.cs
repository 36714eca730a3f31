/*
 * Builds the web host from Startup, creates the SQLite database and its tables if it is missing,
 * then runs until shutdown.
 */
using BranoLin.Client;
using BranoLin.Client.Data;

var host = Host.CreateDefaultBuilder(args)
    .ConfigureWebHostDefaults(webBuilder => webBuilder.UseStartup<Startup>())
    .Build();

using (var scope = host.Services.CreateScope())
    await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureCreatedAsync();

await host.RunAsync();
