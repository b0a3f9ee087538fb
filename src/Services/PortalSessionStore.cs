/*
 * Holds the portal session token for the running process in a static field. Every read and write
 * is taken under one lock so threads see a consistent value. Nothing here is persisted, so a
 * restart needs a new session.
 */
using System;

namespace BillingApp.Services
{
    /// <summary>
    /// In-memory DorreVia portal session token for this process.
    /// </summary>
    public static class PortalSessionStore
    {
        private static readonly object Gate = new();
        private static string? _sessionToken;

        public static void SetSession(string? sessionToken)
        {
            lock (Gate)
            {
                _sessionToken = sessionToken;
            }
        }

        public static void Clear()
        {
            lock (Gate)
            {
                _sessionToken = null;
            }
        }

        public static string? GetSessionToken()
        {
            lock (Gate)
            {
                // Whitespace-only tokens are reported as null, so callers need only one empty
                // check.
                var t = _sessionToken?.Trim();
                return string.IsNullOrEmpty(t) ? null : t;
            }
        }
    }
}
