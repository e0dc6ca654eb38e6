// Stand-in for the host program's log: writes to standard error.
using System;

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteInfo(string message)
        {
            Console.Error.WriteLine(message);
        }

        public static void WriteError(Exception exception)
        {
            Console.Error.WriteLine(exception);
        }
    }
}
