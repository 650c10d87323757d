/*
 * Implements ISyncOrchestrator by building one SyncService from the given log callback and passing
 * each SyncAllAsync call, with its progress reporter and status callback, straight through to it.
 */
using System;
using System.Threading.Tasks;

namespace IxlaVel.Desktop.Data.Sync
{
    /// <summary>
    /// Adapter that delegates synchronisation to SyncService.
    /// </summary>
    public class LegacySyncOrchestrator : ISyncOrchestrator
    {
        private readonly SyncService _syncService;

        public LegacySyncOrchestrator(Action<string> logCallback)
        {
            _syncService = new SyncService(logCallback);
        }

        public Task SyncAllAsync(
            IProgress<int>? progress = null,
            Action<string>? statusCallback = null)
        {
            return _syncService.SyncAllAsync(progress, statusCallback);
        }
    }
}
