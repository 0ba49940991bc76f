// Stand-in for the x2-sync server (see SyncServer.cs). Start it on this machine with
//   dotnet run --project stubs/SyncServer -- --urls http://127.0.0.1:5080
Melsanex.X2.Stubs.SyncServer.Build(args).Run();
