/*
 * Feeds a sequence through one bounded channel to a fixed number of concurrent workers that run an
 * async callback on each item. The writer task and the workers share a first-error slot: after any
 * failure the writer stops enumerating and the workers drain the remaining items without
 * processing them. The call ends when all tasks finish or the token is cancelled, and then
 * rethrows that error if one was recorded.
 */
using System.Threading.Channels;

namespace NetProbe.Core.Helpers;

/// <summary>
/// 固定数のワーカーで項目を並列処理するワーカープール。
/// </summary>
public static class ParallelWorker
{
    /// <summary>
    /// <paramref name="concurrency"/> 本分のワーカーを起動し、<paramref name="items"/> を消化する。
    /// 最初の例外を保持し、例外が発生したら未処理項目のディスパッチを止める。
    /// </summary>
    public static async Task RunAsync<T>(
        IEnumerable<T> items,
        int concurrency,
        Func<T, CancellationToken, Task> work,
        CancellationToken ct = default)
    {
        // Capacity is twice the worker count: with 4 workers, the writer blocks once 8 items are
        // queued.
        var channel = Channel.CreateBounded<T>(new BoundedChannelOptions(concurrency * 2)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleWriter = true
        });

        Exception? firstError = null;

        async Task WriterAsync()
        {
            try
            {
                foreach (var item in items)
                {
                    if (ct.IsCancellationRequested || firstError is not null) break;
                    await channel.Writer.WriteAsync(item, ct);
                }
            }
            finally
            {
                // Completing in finally lets every worker's read loop end, even when enumeration
                // stops early or the write is cancelled.
                channel.Writer.Complete();
            }
        }

        async Task WorkerAsync()
        {
            await foreach (var item in channel.Reader.ReadAllAsync(ct))
            {
                if (firstError is not null) continue; // 残りは実行せず読み捨て、ライターを待たせたままにしない
                try
                {
                    await work(item, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // Only the first failure is kept; later exceptions are dropped.
                    Interlocked.CompareExchange(ref firstError, ex, null);
                }
            }
        }

        var writerTask = Task.Run(WriterAsync, ct);
        var workers = new Task[concurrency];
        for (var i = 0; i < concurrency; i++)
            workers[i] = Task.Run(WorkerAsync, ct);

        var cancelTcs = new TaskCompletionSource();
        using var reg = ct.Register(() => cancelTcs.TrySetResult());

        var allDone = Task.WhenAll(new[] { writerTask }.Concat(workers).ToArray());
        // Cancellation ends this wait without joining the running tasks; only a recorded error is
        // thrown afterwards.
        await Task.WhenAny(allDone, cancelTcs.Task);

        if (firstError is not null) throw firstError;
    }
}
