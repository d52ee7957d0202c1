using System.Diagnostics;

namespace Brarovia.Core.Diagnostics;

/// <summary>The library's log: trace output, which the host's listeners collect.</summary>
public static class Log
{
    public static void Warn(string message) => Trace.TraceWarning(message);
}
