// Stand-in for the Cylania cloud backend: entry point of the local stand-in server.
using Cylania.Stubs.CloudServer;

StandInServer.Create(args).Run();
