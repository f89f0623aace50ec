using System;
using System.Diagnostics;
using System.Reflection;

namespace MinoTia.Tracing
{
    /// <summary>
    /// Entry and exit lines through System.Diagnostics.Trace, written when the switches
    /// IWTraceEntry and IWTraceExit of the configuration are on (off by default).
    /// </summary>
    public static class IWTrace
    {
        private static readonly BooleanSwitch entrySwitch = new BooleanSwitch("IWTraceEntry", "Trace method entries");
        private static readonly BooleanSwitch exitSwitch = new BooleanSwitch("IWTraceExit", "Trace method exits");

        public static bool IsEntryEnabled
        {
            get { return entrySwitch.Enabled; }
        }

        public static bool IsExitEnabled
        {
            get { return exitSwitch.Enabled; }
        }

        public static void Entry(MethodBase method, DateTime now)
        {
            Trace.WriteLine(String.Format("{0:o} Entry {1}.{2}", now, method.DeclaringType, method.Name));
        }

        public static void Exit(MethodBase method, DateTime now, DateTime start)
        {
            Trace.WriteLine(String.Format("{0:o} Exit {1}.{2} after {3} ms", now, method.DeclaringType, method.Name,
                (now - start).TotalMilliseconds));
        }
    }
}
