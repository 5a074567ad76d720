/*
 * Adds an exception-taking Dispose overload and a DisposeException property to
 * IAdvancedDisposable.
 */
namespace ElroLio
{
    using System;

    public interface IExceptionAwareDisposable : IAdvancedDisposable, IDisposable
    {
        void Dispose(Exception exception);

        Exception DisposeException { get; }
    }
}
