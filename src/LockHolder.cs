/*
 * Wraps a Monitor lock on a caller-supplied object so it can be held for the span of a using
 * block: the constructor takes the lock, and Dispose or Release gives it up. The locked flag turns
 * every acquire into a no-op while the lock is held and every release into a no-op while it is
 * not. So each holder enters the Monitor at most once.
 */
using System.Runtime.InteropServices;

internal class LockHolder : System.IDisposable {
    /// <summary>
    /// Object handed to Monitor; holders built on the same object exclude one another.
    /// </summary>
    private object lockObject;
    private bool locked;

    // 排他制御 必ずロックする
    public LockHolder(object obj) {
        lockObject = obj;
        locked = false;
        if (!locked) {
            // A timeout of -1 waits without limit, so the constructor returns normally only once
            // the lock is held.
            if (!System.Threading.Monitor.TryEnter(lockObject, -1))
                throw new System.ApplicationException("lock timeout");
            locked = true;
        }
    }

    private void releaseLock() {
        if (locked) {
            locked = false;
            System.Threading.Monitor.Exit(lockObject);
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsHeld() {
        // Reports this holder's own flag only, not whether some other thread holds the Monitor.
        return locked;
    }

    public string StatusText() {
        return locked
            ? TextConstants.LockedText
            : TextConstants.UnlockedText;
    }

    public void AcquireWithTimeout(System.TimeSpan timeout) {
        if (!locked) {
            if (!System.Threading.Monitor.TryEnter(lockObject, timeout))
                throw new System.ApplicationException("lock timeout");
            locked = true;
        }
    }
    public void Acquire() {
        if (!locked) {
            if (!System.Threading.Monitor.TryEnter(lockObject, -1))
                throw new System.ApplicationException("lock timeout");
            locked = true;
        }
    }
    public void AcquireWithTimeoutMs(int timeout) {
        if (!locked) {
            if (!System.Threading.Monitor.TryEnter(lockObject, timeout))
                throw new System.ApplicationException("lock timeout");
            locked = true;
        }
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool TryAcquireWithTimeout(System.TimeSpan timeout) {
        // Unlike the Acquire methods, a timeout here returns false instead of throwing, and a lock
        // already held returns true.
        if (!locked) {
            if (!System.Threading.Monitor.TryEnter(lockObject, timeout))
                return false;
            locked = true;
        }
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool TryAcquireWithTimeoutMs(int timeout) {
        if (!locked) {
            if (!System.Threading.Monitor.TryEnter(lockObject, timeout))
                return false;
            locked = true;
        }
        return true;
    }

    public void Release() {
        if (locked) {
            locked = false;
            System.Threading.Monitor.Exit(lockObject);
        }
    }

    /// <summary>
    /// Only the disposing path exits the Monitor; with false nothing is released.
    /// </summary>
    protected virtual void DisposeCore([MarshalAs(UnmanagedType.U1)] bool disposing) {
        if (disposing) {
            // 明示的なdispose
            if (locked) {
                locked = false;
                System.Threading.Monitor.Exit(lockObject);
            }
        }
    }

    public void Dispose() {
        DisposeCore(true);
        System.GC.SuppressFinalize(this);
    }
}
