// Stand-in for the licensing service: starts it on --urls and runs until stopped.
using AmeisenBotX.Licensing.StandIn;

await (await StandInServer.StartAsync(args)).WaitForShutdownAsync();
