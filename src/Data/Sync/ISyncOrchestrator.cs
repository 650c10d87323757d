using System;
using System.Threading.Tasks;

namespace IxlaVel.Desktop.Data.Sync;

/// <summary>
/// Both callbacks are nullable; implementations must accept null for either.
/// </summary>
public interface ISyncOrchestrator
{
    /// <summary>
    /// Perform a full bidirectional sync with progress (0–100) and a status callback for UI.
    /// </summary>
    Task SyncAllAsync(IProgress<int>? progress, Action<string>? statusCallback);
}
