/*
 * Runs work items on fixed sets of dedicated background STA threads, as the WIC and Shell COM
 * components here require. Three static queues exist with 6, 2 and 1 workers, and each owns one
 * collection that its threads drain for the life of the process. RunAsync wraps a delegate in a
 * job that completes a task with its result, exception or cancellation, and Invoke blocks on that
 * task with a timeout. Cancellation takes effect only while a job waits or just before it starts;
 * a running delegate is not interrupted.
 */
using System.Collections.Concurrent;

namespace PhotoDriveViewer.Services;

/// <summary>
/// 专用 STA 线程池。
/// <para>
/// • Decode 池：缩略图上限解码（~6 线程、BelowNormal）。避免 <see cref="System.Threading.Tasks.Task.Run(System.Action)"/>
/// 默认 MTA 线程池跑 WIC 阻塞 → 与 UI 争抢组件锁。<br/>
/// • Detail 池：全屏转换 / 保存编码（2 线程、Normal 优先级）。<br/>
/// • Shell 池：Shell 图标/缩略图（<see cref="ShellThumbnailExtractor"/>）。
/// </para>
/// <para>
/// 工作线程为后台线程，在 BlockingCollection.GetConsumingEnumerable 上阻塞等待任务，随进程退出。
/// </para>
/// </summary>
internal sealed class StaWorkQueue
{
    public static StaWorkQueue Decode { get; } = new(
        "Decode",
        workerCount: 6,
        priority: ThreadPriority.BelowNormal);

    public static StaWorkQueue Detail { get; } = new(
        "Detail",
        workerCount: 2,
        priority: ThreadPriority.Normal);

    public static StaWorkQueue Shell { get; } = new(
        "Shell",
        workerCount: 1,
        priority: ThreadPriority.BelowNormal);

    /// <summary>
    /// The default backing store is a ConcurrentQueue, so jobs start in the order added. The
    /// collection is never completed, so workers wait forever.
    /// </summary>
    private readonly BlockingCollection<Job> _queue = new();

    private StaWorkQueue(string name, int workerCount, ThreadPriority priority)
    {
        // Threads start as soon as the queue is constructed, during the type's static
        // initialization.
        for (var i = 0; i < workerCount; i++)
        {
            var thread = new Thread(Pump)
            {
                IsBackground = true,
                Name = $"PhotoDriveViewer-STA-{name}-{i}",
                Priority = priority,
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
    }

    /// <summary>在 STA 线程执行 <paramref name="func"/> 并返回结果。支持取消（排队期/开始期）。</summary>
    public Task<T> RunAsync<T>(Func<T> func, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Asynchronous continuations keep awaiting code from running inline on the STA worker and
        // tying it up.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        CancellationTokenRegistration reg = default;
        if (cancellationToken.CanBeCanceled)
        {
            // Cancelling while queued completes the task at once; the job later sees a finished
            // task and does nothing.
            reg = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));
        }

        var job = new Job
        {
            Token = cancellationToken,
            Action = () =>
            {
                try
                {
                    if (tcs.Task.IsCompleted) return;
                    if (cancellationToken.IsCancellationRequested)
                    {
                        tcs.TrySetCanceled(cancellationToken);
                        return;
                    }

                    var result = func();
                    tcs.TrySetResult(result);
                }
                catch (OperationCanceledException)
                {
                    // A cancellation thrown by func, such as the rotator's token check, is
                    // reported as cancelled with the caller's token.
                    tcs.TrySetCanceled(cancellationToken);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
                finally
                {
                    reg.Dispose();
                }
            },
        };

        _queue.Add(job);
        return tcs.Task;
    }

    /// <summary>阻塞调用方线程直到 STA 线程返回（禁止在 UI 线程调用）。</summary>
    public T Invoke<T>(Func<T> func, TimeSpan? timeout = null)
    {
        var task = RunAsync(func);
        // Waits 15 seconds by default. On timeout the job stays queued or running, and its result
        // is dropped.
        if (!task.Wait(timeout ?? TimeSpan.FromSeconds(15)))
        {
            throw new TimeoutException("STA 工作队列超时。");
        }

        // GetResult rethrows the original exception rather than an AggregateException.
        return task.GetAwaiter().GetResult();
    }

    private void Pump()
    {
        foreach (var job in _queue.GetConsumingEnumerable())
        {
            try
            {
                // Cancelled jobs are dropped without running, because their task was already
                // cancelled by the token registration.
                if (job.Token.IsCancellationRequested) continue;
                job.Action();
            }
            catch
            {
                // Job.Action 内部已覆盖 TCS；此处防止工作线程意外终止。
            }
        }
    }

    private sealed class Job
    {
        public required Action Action { get; init; }
        public required CancellationToken Token { get; init; }
    }
}
