// Stand-in for the CALRELIO Host Server, not the real server: it keeps its state in memory and
// answers the library's requests from it. Start: dotnet run --project stubs/CalrelioServer -- [port]
using System;
using System.Threading;

namespace CalrelioServer
{

/// <summary>
/// Starts the stand-in on 127.0.0.1 and the port given (5252 when none is) and runs until stopped.
/// </summary>
public class Program
{
    public static void Main(string[] args)
    {
        int port = new HostServer().Start(args.Length > 0 ? Convert.ToInt32(args[0]) : 5252);
        Console.WriteLine("CALRELIO Host Server stand-in listening on 127.0.0.1:" + port);
        Thread.Sleep(Timeout.Infinite);
    }
}

}
