/*
 * Turns catalog-change notifications into a single upload: each mutation call cancels any pending
 * 450 ms wait and starts a new one, so only the last call in a burst reaches the upload. The flush
 * path cancels the pending wait and uploads at once. Both paths recheck the CatalogSyncImmediate
 * setting and share one semaphore, so at most one upload runs at a time.
 */
using static BillingApp.Services.AppServices;

namespace BillingApp.Services
{
    /// <summary>Debounced auto-upload after catalog edits when <c>CatalogSyncImmediate</c> is enabled.</summary>
    public static class CatalogSyncTrigger
    {
        private static readonly SemaphoreSlim Gate = new(1, 1);
        private static readonly object DebounceLock = new();
        /// <summary>
        /// Token source of the most recent pending wait, replaced under DebounceLock on each
        /// schedule.
        /// </summary>
        private static CancellationTokenSource? _debounceCts;

        public static Task AfterCatalogMutationAsync() => ScheduleDebouncedUploadAsync();

        /// <summary>Fires one upload ASAP (after cancelling debounce).</summary>
        public static Task FlushPendingUploadAsync()
        {
            lock (DebounceLock)
            {
                _debounceCts?.Cancel();
                _debounceCts?.Dispose();
                _debounceCts = null;
            }
            return RunUploadIfEnabledAsync();
        }

        private static async Task ScheduleDebouncedUploadAsync()
        {
            if (await AppSettingsRepository.GetValueAsync("CatalogSyncImmediate") != "1")
                return;

            CancellationToken token;
            lock (DebounceLock)
            {
                _debounceCts?.Cancel();
                _debounceCts?.Dispose();
                _debounceCts = new CancellationTokenSource();
                token = _debounceCts.Token;
            }

            try
            {
                // A later call cancels this wait, so calls at 0 ms and 200 ms upload once, about
                // 650 ms in.
                await Task.Delay(450, token).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                return;
            }

            await RunUploadIfEnabledAsync().ConfigureAwait(false);
        }

        private static async Task RunUploadIfEnabledAsync()
        {
            if (await AppSettingsRepository.GetValueAsync("CatalogSyncImmediate") != "1")
                return;

            // If the gate is not taken within 30 seconds, this upload is skipped.
            if (!await Gate.WaitAsync(TimeSpan.FromSeconds(30)).ConfigureAwait(false))
                return;

            try
            {
                await AppServices.CatalogSyncService.RunImmediateUploadAsync().ConfigureAwait(false);
            }
            catch
            {
                // Best-effort while typing.
            }
            finally
            {
                Gate.Release();
            }
        }
    }
}
