using AlneRio.Core.Domain;

namespace AlneRio.Core.Transfer;

/// <summary>
/// The order a plan's work runs in, and how many files are copied at once. Stages run one after another:
/// items Mirror moves aside to make room for a folder, then folders shallowest first, then files and links,
/// then the remaining archive moves deepest first.
/// </summary>
public sealed class TransferScheduler
{
    /// <summary>Below this average size several files are copied at once; larger files go one at a time.</summary>
    public const long SmallFileBytes = 1024 * 1024;

    public const int MaximumParallelCopies = 4;

    private TransferScheduler(IReadOnlyList<IReadOnlyList<SyncAction>> stages, int parallelCopies)
    {
        Stages = stages;
        ParallelCopies = parallelCopies;
    }

    /// <summary>The executable actions, stage by stage; the actions of one stage do not depend on each other.</summary>
    public IReadOnlyList<IReadOnlyList<SyncAction>> Stages { get; }

    /// <summary>How many files of the copy stage run at once.</summary>
    public int ParallelCopies { get; }

    /// <summary>
    /// Stages come from one pass over plan.ExecutableActions, so within a stage the actions keep
    /// the plan's order.
    /// </summary>
    public static TransferScheduler For(SyncPlan plan)
    {
        var actions = plan.ExecutableActions.ToList();
        var created = actions.Where(action => action.Type == SyncActionType.CreateDirectory)
            .Select(action => action.RelativePath).ToHashSet();
        var archives = actions.Where(action => action.Type.IsDestructive()).ToList();
        // An archive at a path that is also a folder to create has to run before that folder is
        // made, so it gets the first stage. Except below keeps it out of the last stage.
        var makingRoom = archives.Where(action => created.Contains(action.RelativePath)).ToList();

        var files = plan.Summary.TotalFilesToTransfer;
        // files > 1 also keeps the division off zero. Ten files totalling 5 MiB average 512 KiB,
        // so they copy min(4, processor count) at a time. A single file always copies alone.
        var small = files > 1 && plan.Summary.BytesToTransfer / files < SmallFileBytes;
        return new TransferScheduler(
            [
                makingRoom,
                [.. actions.Where(action => action.Type == SyncActionType.CreateDirectory)],
                [.. actions.Where(action => action.Type is SyncActionType.CopyNewFile or SyncActionType.ReplaceChangedFile
                    or SyncActionType.CreateSymlink or SyncActionType.ReplaceSymlink)],
                [.. archives.Except(makingRoom)],
            ],
            small ? Math.Min(MaximumParallelCopies, Environment.ProcessorCount) : 1);
    }
}
