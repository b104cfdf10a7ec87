/*
 * Wraps a named system Mutex so that a wait treats an abandoned mutex as acquired. A true result
 * from WaitOne is paired with ReleaseMutex.
 */
using System;
using System.Threading;

namespace Rendazo.Utils.Classes
{
/// <summary>
/// A named system mutex.
/// </summary>
public sealed class RendazoMutex : IDisposable
{
    private readonly Mutex _mutex;

    public RendazoMutex(bool initiallyOwned, string name)
    {
        _mutex = new Mutex(initiallyOwned, name);
    }

    public bool WaitOne(int millisecondsTimeout)
    {
        try {
            return _mutex.WaitOne(millisecondsTimeout);
        } catch (AbandonedMutexException) {
            return true;
        }
    }

    public void ReleaseMutex()
    {
        _mutex.ReleaseMutex();
    }

    public void Dispose()
    {
        _mutex.Dispose();
    }
}
}
