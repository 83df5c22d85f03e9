// Example: reads a production line's data through LSMSApi.
// dotnet run --project example -- HOST PORT LINE
using System;
using LSMSInterface;

namespace LSMSInterface.Example
{
    /// <summary>
    /// Runs from the command line and prints the replies as text, or prints why a query failed.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            LSMSApi api = new LSMSApi();
            string ErrMsg = "";
            // args[0] is the host, args[1] the port and args[2] the line name; the same ErrMsg is
            // passed by ref here and by out below, so it carries each call's message in turn.
            if (!api.Connect(args[0], int.Parse(args[1]), ref ErrMsg))
            {
                Console.WriteLine("cannot connect to " + args[0] + ":" + args[1]);
                return 1;
            }
            Console.WriteLine("lines: " + api.GetAllLine());
            string stations = api.GetAllStationByCurrentLine(args[2], out ErrMsg);
            // An empty ErrMsg after a query means it succeeded; otherwise the message is printed
            // instead of the reply.
            Console.WriteLine(ErrMsg == "" ? "stations: " + stations : "error: " + ErrMsg);
            string products = api.GetAllProduct(args[2], out ErrMsg);
            Console.WriteLine(ErrMsg == "" ? "products: " + products : "error: " + ErrMsg);
            api.DisConnect(ref ErrMsg);
            return 0;
        }
    }
}
