// Entry point of the stand-in for the Ixranix authentication server (see Server.cs).
IxranixServer.Server.Build(args).Run();
