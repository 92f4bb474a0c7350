using System;
using ReactiveUI;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// A reactive object with an activator that is disposed with it.
    /// </summary>
    public interface IActivatableReactiveObject : IActivatableViewModel, IDisposable
    {
    }
}
