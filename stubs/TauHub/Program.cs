// Stand-in for the motion-tracking hub device (see Hub.cs). Arguments: module serials in hex.
using System;
using System.Linq;
using System.Threading;

namespace TauHub
{
    internal class Program
    {
        public static void Main(string[] args)
        {
            ushort[] serials = args.Length > 0
                ? args.Select(a => Convert.ToUInt16(a, 16)).ToArray()
                : new ushort[] { 0x1a, 0xff };
            new Hub(serials).Start();
            Console.WriteLine("TauHub stand-in running: modules " + string.Join(",", serials.Select(s => s.ToString("x"))));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
