// Stand-in for the ship API: runs ShipApiServer on its appsettings.json.
var app = await ShipApi.ShipApiServer.StartAsync(args);
await app.WaitForShutdownAsync();
