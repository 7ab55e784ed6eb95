/*
 * Test helpers: a linked pty pair made by socat, and two collectors that let a test wait up to 10
 * seconds for what events deliver from other threads.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace TheCommunicator.Tests;

/// <summary>A socat pty pair: two linked serial device paths in a temporary folder.</summary>
public sealed class PtyPair : IDisposable
{
    private readonly Process _socat;
    private readonly string _dir = Directory.CreateTempSubdirectory("pty-").FullName;

    public string A => Path.Combine(_dir, "A");
    public string B => Path.Combine(_dir, "B");

    public PtyPair()
    {
        // Both ends are raw with echo off, so bytes pass unchanged and are not sent back to the
        // writer.
        _socat = Process.Start("socat", $"pty,raw,echo=0,link={A} pty,raw,echo=0,link={B}");
        var deadline = DateTime.Now.AddSeconds(10);
        // socat makes the links some time after it starts, so the paths are polled every 20 ms for
        // up to 10 seconds.
        while (!(File.Exists(A) && File.Exists(B)))
        {
            if (DateTime.Now > deadline) throw new TimeoutException("socat made no pty pair");
            Thread.Sleep(20);
        }
    }

    public void Dispose()
    {
        _socat.Kill();
        _socat.WaitForExit();
        Directory.Delete(_dir, true);
    }
}

/// <summary>Collects what events hand over, for a test to wait on.</summary>
public sealed class Received<T>
{
    private readonly BlockingCollection<T> _items = new();

    public void Add(T item) => _items.Add(item);

    public T Next()
    {
        Assert.True(_items.TryTake(out var item, TimeSpan.FromSeconds(10)), "nothing arrived in time");
        return item!;
    }
}

/// <summary>Collects received bytes until a count has arrived.</summary>
public sealed class ByteSink
{
    private readonly MemoryStream _bytes = new();

    public void Add(byte[] data, int length)
    {
        lock (_bytes)
        {
            _bytes.Write(data, 0, length);
            // Wakes any WaitFor blocked on this lock so that it rechecks the length.
            Monitor.PulseAll(_bytes);
        }
    }

    public byte[] WaitFor(int count)
    {
        var deadline = DateTime.Now.AddSeconds(10);
        lock (_bytes)
        {
            // Waiting in 100 ms slices rechecks the deadline even when no data comes; on timeout
            // it returns what has arrived, and it can return more than count.
            while (_bytes.Length < count && DateTime.Now < deadline)
                Monitor.Wait(_bytes, 100);
            return _bytes.ToArray();
        }
    }
}
