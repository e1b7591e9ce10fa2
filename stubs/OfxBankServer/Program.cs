/*
 * STAND-IN (stubs/): starts the stand-in OFX bank server by itself, so that the program on Windows
 * can be pointed at it.
 *   dotnet run --project stubs/OfxBankServer -- DATAFILE [HTTPPORT] [HTTPSPORT]
 */
using Bridezo.Stubs.OfxBankServer;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: OfxBankServer DATAFILE [HTTPPORT] [HTTPSPORT]");
    return 2;
}
using var server = new OfxBankServer(args[0]);
server.Start(args.Length > 1 ? int.Parse(args[1]) : 0, args.Length > 2 ? int.Parse(args[2]) : 0);
Console.WriteLine($"OFX stand-in listening on {server.HttpUrl} and {server.HttpsUrl}");
Console.WriteLine($"HTTPS certificate thumbprint {server.Certificate.Thumbprint}");
Console.WriteLine("Press Ctrl+C to stop.");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
return 0;
