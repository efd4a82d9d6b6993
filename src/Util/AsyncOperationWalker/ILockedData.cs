using System;

namespace MeldeRix.Util.AsyncOperationWalker
{
    /// <summary>
    /// This interface defines the object returned by SessionBase::GetLockedData().
    /// It serves multiple purposes, first it allows immutable access to an object
    /// while it is the lock object is alive.  For write access use the SessionBase
    /// directly.  This object will prevent the Session from deleting data while
    /// this object is alive, because SessionBase.SimulationData returns IntPtr
    /// and the session is unaware of the implementation and size of the
    /// pointer.  This does allow for access of the null pointer which should
    /// be checked regularally.
    /// </summary>
    /// <typeparam name="TType"></typeparam>
    public interface ILockedData<out TType> : IDisposable
    {
        /// <summary>
        /// The immutable object associated with this session
        /// </summary>
        TType Data { get; }
    }
}
