/*
 * Runs a GameHost over the console's input and output, then returns 0.
 */
using System;

namespace Blockville.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            GameHost host = new GameHost(args);
            host.Run(Console.In, Console.Out);
            return 0;
        }
    }
}
