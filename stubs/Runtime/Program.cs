// Stand-in for the MO runtime package (MO.Runtime.exe), which can't be had here. It prints
// "ready" and runs until it is ended. MO_RUNTIME_EXIT=<code> makes it exit with that code before
// ready; MO_RUNTIME_EXIT=ready:<code> after ready. Its checksum is not RuntimePackage.Sha256, so
// the launcher's own start refuses it.
using System;
using System.Threading;

namespace GarroNo.Stubs
{
    internal static class Program
    {
        private static int Main()
        {
            string exit = Environment.GetEnvironmentVariable("MO_RUNTIME_EXIT") ?? "";
            bool afterReady = exit.StartsWith("ready:", StringComparison.Ordinal);
            int code;
            bool exits = int.TryParse(afterReady ? exit.Substring(6) : exit, out code);
            if (exits && !afterReady)
            {
                return code;
            }
            Console.WriteLine("ready");
            Console.Out.Flush();
            if (exits)
            {
                return code;
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
