using System;
using System.Collections.Generic;
using System.Threading;
using PRIBETIX.Shared.Logging;

namespace PRIBETIX.UI.BackgroundTasks;

/// <summary>
/// Runs the background works on one thread. A work returns the milliseconds until it runs again;
/// a work is known by its method, so a new task's Run stands for every task of its kind.
/// </summary>
public static class BackgroundWorker
{
    private static readonly object _lock = new();
    private static readonly Dictionary<System.Reflection.MethodInfo, (Func<int> Work, DateTime Due)> _works = new();
    private static Thread _thread;

    /// <summary>
    /// Adds the work unless one of its kind is there; it runs at once, or first after its interval.
    /// </summary>
    public static void AddWork(Func<int> work, bool runNow)
    {
        lock (_lock)
        {
            if (_works.ContainsKey(work.Method)) return;
            _works[work.Method] = (work, runNow ? DateTime.UtcNow : DateTime.MaxValue);
            Monitor.PulseAll(_lock);
        }
    }

    public static void RemoveWork(Func<int> work)
    {
        lock (_lock)
        {
            _works.Remove(work.Method);
        }
    }

    public static void Start()
    {
        lock (_lock)
        {
            if (_thread != null) return;
            _thread = new Thread(Loop) { IsBackground = true, Name = "BackgroundWorker" };
            _thread.Start();
        }
    }

    private static void Loop()
    {
        while (true)
        {
            (System.Reflection.MethodInfo Key, Func<int> Work) next = default;
            lock (_lock)
            {
                var wait = TimeSpan.FromMinutes(1);
                foreach (var (key, entry) in _works)
                {
                    var left = entry.Due - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) { next = (key, entry.Work); break; }
                    if (left < wait) wait = left;
                }
                if (next.Work == null)
                {
                    Monitor.Wait(_lock, wait);
                    continue;
                }
            }

            int interval;
            try
            {
                interval = next.Work();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Background work {0} failed.", next.Key.DeclaringType?.Name);
                interval = 60000;
            }

            lock (_lock)
            {
                if (_works.TryGetValue(next.Key, out var entry))
                    _works[next.Key] = (entry.Work, DateTime.UtcNow.AddMilliseconds(Math.Max(interval, 1000)));
            }
        }
    }
}
