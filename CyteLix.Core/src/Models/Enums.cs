/*
 * Shared enums for worker job state, sync direction and change action.
 */
namespace CyteLix.Core.Models;

public enum WorkerJobState
{
    Pending,
    Processing,
    Completed,
    Failed,
}

public enum SyncDirection
{
    ImportOnly,
    ExportOnly,
    Bidirectional,
}

public enum ChangeAction
{
    Create,
    Update,
    Delete,
}
