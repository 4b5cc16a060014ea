/*
 * Sets up the session registry once, even when called from several threads, passing a clock and a
 * factory that builds a new Crestron HTTP transport on every request.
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
                if (_initialized)
                {
                    return;
                }

                SessionRegistry.Initialize(new TransportFactory(delegate()
                {
                    return new CrestronHttpTransport();
                }), new SystemClock());

                // Set only after registry setup returns, so if that setup throws, a later
                // Initialize call tries again.
                _initialized = true;
            }
        }
    }
}
