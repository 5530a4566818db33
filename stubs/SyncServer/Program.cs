// Stand-in for the PoolSync sync server: dotnet run --project stubs/SyncServer -- --urls http://127.0.0.1:5080
PoolSync.SyncServer.SyncServer.Create(args).Run();
