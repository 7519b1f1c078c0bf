// Runs the pool controller stand-in: <port> <configuration file> <telemetry file>.
using System;
using System.Threading;
using SOLNOTEC.Stubs;

if (args.Length < 3 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: <port> <configuration file> <telemetry file>");
    return 2;
}

var standIn = new SOLNOTECControllerStandIn(port, args[1], args[2]) { onConsole = Console.WriteLine };
standIn.Start();
Console.WriteLine($"listening on 127.0.0.1:{standIn.Port}");

Thread.Sleep(Timeout.Infinite);
return 0;
