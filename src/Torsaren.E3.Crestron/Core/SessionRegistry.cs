/*
 * Shares one DeviceSession among every bridge attached with the same key, and disposes it when the
 * last one lets go. SessionRegistry keeps a reference count per key under one lock. Initialize
 * must run before a new key is first acquired, because sessions are built from the stored
 * transport factory and clock. TorsarenBridge is the per-caller handle: Attach acquires a session,
 * Configure and Connect pass settings and commands on to it, and Dispose releases its reference.
 */
using System;
using System.Collections.Generic;

namespace Torsaren.E3.Crestron.Core
{
    /// <summary>
    /// One DeviceSession per session key, shared by every bridge attached with that key. A later
    /// Initialize replaces the transport factory and clock for sessions created after it.
    /// </summary>
    public static class SessionRegistry
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Keys are compared ordinally, so "Room1" and "room1" get separate sessions.
        /// </summary>
        private static readonly Dictionary<string, Entry> Sessions = new Dictionary<string, Entry>(StringComparer.Ordinal);
        private static TransportFactory _factory;
        private static IClock _clock;

        private sealed class Entry { public DeviceSession Session; public int References; }

        public static void Initialize(TransportFactory factory, IClock clock)
        {
            if (factory == null) throw new ArgumentNullException("factory");
            // A null clock falls back to a SystemClock.
            lock (Sync) { _factory = factory; _clock = clock ?? new SystemClock(); }
        }

        public static DeviceSession Acquire(string key)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("Session key is required.");
            lock (Sync)
            {
                Entry entry;
                if (!Sessions.TryGetValue(key, out entry))
                {
                    if (_factory == null) throw new InvalidOperationException("SessionRegistry is not initialized.");
                    // A session is built only the first time a key is seen, with whatever factory
                    // and clock are current at that moment.
                    entry = new Entry { Session = new DeviceSession(_factory(), _clock) };
                    Sessions[key] = entry;
                }
                // Every Acquire, new key or existing, adds one reference that a matching Release
                // must undo.
                entry.References++;
                return entry.Session;
            }
        }

        /// <summary>The last release of a key disposes its session.</summary>
        public static void Release(string key)
        {
            DeviceSession disposed = null;
            lock (Sync)
            {
                Entry entry;
                // An unknown or null key is ignored, so an extra release does nothing.
                if (key == null || !Sessions.TryGetValue(key, out entry)) return;
                if (--entry.References > 0) return;
                Sessions.Remove(key);
                disposed = entry.Session;
            }
            // Dispose runs after the lock is left, so shutting one session down does not hold up
            // Acquire or Release for other keys.
            disposed.Dispose();
        }
    }

    /// <summary>The SIMPL#-facing handle on one shared session.</summary>
    public sealed class TorsarenBridge : IDisposable
    {
        private string _key;

        public DeviceSession Session { get; private set; }

        public void Attach(string key)
        {
            // The new session is acquired before the old one is released, so re-attaching to the
            // same key takes its count from 1 to 2 and back to 1 rather than disposing the session
            // in between.
            DeviceSession session = SessionRegistry.Acquire(key);
            Release();
            _key = key; Session = session;
        }

        /// <summary>
        /// Throws with the message "SessionConflict" when the shared session is held for another
        /// device; any other throw means the settings are invalid.
        /// </summary>
        public void Configure(string endpoint, string username, string password, string language,
            ushort useHttps, ushort allowSelfSigned, string adapterOverride)
        {
            if (Session == null) throw new InvalidOperationException("Attach a session first.");
            AdapterFamily family = AdapterFamily.Unknown;
            string name = (adapterOverride ?? string.Empty).Trim();
            // An empty name or "Auto" leaves Unknown; any other name is parsed ignoring case, and
            // IsDefined rejects numeric strings such as "42" that parse but name no member.
            if (name.Length > 0 && !string.Equals(name, "Auto", StringComparison.OrdinalIgnoreCase)
                && (!Enum.TryParse(name, true, out family) || !Enum.IsDefined(typeof(AdapterFamily), family)))
                throw new ArgumentException("Unknown adapter family.");
            // A nonzero ushort flag from SIMPL# means true.
            CanonicalError error = Session.Configure(new SessionConfiguration
            {
                Endpoint = endpoint, Username = username, Password = password, Language = language,
                UseHttps = useHttps != 0, AllowSelfSignedCertificate = allowSelfSigned != 0, AdapterOverride = family
            });
            if (error == CanonicalError.SessionConflict) throw new InvalidOperationException("SessionConflict");
            if (error != CanonicalError.None) throw new ArgumentException(error.ToString());
        }

        public void Connect()
        {
            if (Session == null || Session.Configuration == null) throw new InvalidOperationException("Configure the session first.");
            Session.Connect();
        }

        public void Disconnect() { if (Session != null) Session.Disconnect(); }
        /// <summary>
        /// Each of these commands does nothing when no session is attached.
        /// </summary>
        public void Refresh() { if (Session != null) Session.RefreshCore(); }
        public void SetPollingInterval(ushort seconds) { if (Session != null) Session.SetPollingInterval(seconds); }
        public void Dispose() { Release(); }

        private void Release()
        {
            string key = _key;
            // The fields are cleared before the registry is called, so a second Dispose or Release
            // finds no key and does nothing.
            _key = null; Session = null;
            if (key != null) SessionRegistry.Release(key);
        }
    }
}
