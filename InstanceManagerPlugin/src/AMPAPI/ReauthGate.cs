using System;
using System.Threading;
using System.Threading.Tasks;

namespace AMPAPI
{
    /// <summary>
    /// Serializes login-token refresh so concurrent remotes can't collide.
    /// </summary>
    /// <remarks>
    /// <see cref="RunAsync"/> holds the gate (so those later re-logins cannot race
    /// the in-flight attempt), then re-reads the current token. If it differs from
    /// the one the caller was about to reuse, another flow already logged in — skip
    /// reauth and use theirs. <see cref="AsyncLocal{T}"/> marks work that already
    /// holds the gate, so the reauth callback cannot block re-entrantly while still
    /// allowing unrelated concurrent requests to serialize normally.
    /// </remarks>
    internal sealed class ReauthGate
    {
        /// <summary>
        /// Static AsyncLocal values flow into awaited continuations of the same logical call only,
        /// so the reauthenticate callback sees true while unrelated requests see false.
        /// </summary>
        private static readonly AsyncLocal<bool> insideGate = new AsyncLocal<bool>();

        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);

        public async Task<bool> RunAsync(string loginTokenAtSend, Func<string> currentLoginToken, Func<Task<bool>> reauthenticate)
        {
            // A call made from inside reauthenticate returns false at once instead of waiting on
            // the semaphore its own flow already holds, which would deadlock.
            if (insideGate.Value)
                return false;

            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Read only after acquiring the gate, so a login finished by the previous holder
                // is seen.
                string fresh = currentLoginToken();
                if (!string.IsNullOrEmpty(fresh) && fresh != loginTokenAtSend)
                    return true;

                insideGate.Value = true;
                try
                {
                    return await reauthenticate().ConfigureAwait(false);
                }
                finally
                {
                    // Reset in finally so a throwing callback does not leave this flow marked as
                    // inside.
                    insideGate.Value = false;
                }
            }
            finally
            {
                // Runs on every path, including the early return and exceptions, so the gate is
                // never left held.
                gate.Release();
            }
        }
    }
}
