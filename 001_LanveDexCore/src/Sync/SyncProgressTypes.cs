using System.Threading;
using System.Threading.Tasks;
using LanveDex.Core.Config;

namespace LanveDex.Core.Sync;

/// <summary>
/// Consumer interface for sync progress.
/// </summary>
public interface ISyncProgressSink
{
    /// <summary>
    /// Reports the current live sync state.
    /// </summary>
    void OnProgress(LiveSyncState state);

    /// <summary>
    /// Flush current state to Mission Control.
    /// </summary>
    Task FlushToMissionControlAsync(TenantConfig config, LiveSyncState state, CancellationToken ct = default);

    /// <summary>
    /// Clear the Mission Control live sync state.
    /// </summary>
    Task ClearMissionControlAsync(TenantConfig config, CancellationToken ct = default);
}

/// <summary>
/// Outcome of the deletion check for a sync run, deciding whether deletes are applied.
/// </summary>
public enum SyncProtectionAction
{
    ProceedWithDeletes,
    /// <summary>
    /// Sync continues, but no files are deleted.
    /// </summary>
    ProceedWithoutDeletes,
    /// <summary>
    /// Nothing runs until the sync is forced.
    /// </summary>
    BlockRequireForce
}
