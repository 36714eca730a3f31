// Stand-in for the LanvoTec link client service: runs LinkClientServer on its appsettings.json.
var (app, _) = await LinkClient.LinkClientServer.StartAsync(args);
await app.WaitForShutdownAsync();
