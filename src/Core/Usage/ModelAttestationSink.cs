/*
 * Collects model IDs from any thread into one duplicate-free set, kept in ordinal order under a
 * single lock, so Snapshot always lists them in a stable order.
 */
namespace Calsatix.Nori.Cli.Core.Usage;
using System.Threading;
/// <summary>
/// 実行中に使われた実モデル ID の収集器。
/// 複数スレッドから記録でき、重複は一つにまとめる。
/// </summary>
public sealed class ModelAttestationSink
{
    private readonly Lock _lock = new();
    private readonly SortedSet<string> _models = new(StringComparer.Ordinal);
    public void Record(string modelId)
    {
        if (string.IsNullOrWhiteSpace(modelId))
        {
            return;
        }

        lock (_lock)
        {
            // Blank IDs are dropped before this point, and trimming makes "m1" and " m1 " count as
            // one entry.
            _models.Add(modelId.Trim());
        }
    }

    public void RecordAll(IEnumerable<string>? modelIds)
    {
        if (modelIds is null)
        {
            return;
        }
        foreach (var id in modelIds)
        {
            Record(id);
        }
    }

    /// <summary>収集済みの一意なモデル ID を序数比較の順で返す。</summary>
    public List<string> Snapshot()
    {
        lock (_lock)
        {
            // The copy into a new list is made while the lock is held, so records arriving later
            // do not change the returned list.
            return [.. _models];
        }
    }
}
