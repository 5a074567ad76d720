/*
 * Extends IDisposable with a WasDisposed flag and a CheckUndisposed call.
 */
namespace ElroLio
{
    using System;

    public interface IAdvancedDisposable : IDisposable
    {
        bool WasDisposed { get; }
        void CheckUndisposed();
    }
}
