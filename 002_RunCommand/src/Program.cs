using System;
using Util;

namespace RunCommand
{
    internal static class Program
    {
        static void Main(string[] args)
        {
            string Result = string.Empty;

            switch (args.Length > 0 ? args[0] : string.Empty)
            {
                case "0":
                    Dism.SaveDismInRegistry(out Result);
                    break;
                case "1":
                    // Mode 1 takes its command from the second argument.
                    Dism.RunDismCommand(args[1], out Result);
                    break;
            }

            // No mode, or any mode other than 0 or 1, leaves Result empty, printing a blank line.
            Console.WriteLine(Result);
        }
    }
}
