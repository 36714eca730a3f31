// Stand-in for a MongoDB server: runs MongoStandIn on 127.0.0.1 until stopped.
int port = args.Length > 0 ? int.Parse(args[0]) : 27017;
await using var server = MongoServer.MongoStandIn.Start(port);
Console.WriteLine($"MongoDB stand-in listening on 127.0.0.1:{server.Port}. Ctrl+C stops it.");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;
