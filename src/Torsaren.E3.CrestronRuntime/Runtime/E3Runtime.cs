/*
 * Performs one-time, lock-guarded setup that hands SessionRegistry a factory making a new
 * CrestronHttpTransport per call, plus a SystemClock; later calls return at once.
 */
using Torsaren.E3.Crestron.Core;

namespace Torsaren.E3.Crestron.Runtime
{
    public static class E3Runtime
    {
        private static readonly object Sync = new object();
        private static bool _initialized;

        public static void Initialize()
        {
            lock (Sync)
            {
                if (_initialized) return;
                SessionRegistry.Initialize(delegate { return new CrestronHttpTransport(); }, new SystemClock());
                _initialized = true;
            }
        }
    }
}
