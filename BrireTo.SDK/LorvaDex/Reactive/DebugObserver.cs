/*
 * Implements IObserver<T> with a name, a debug flag and a class-and-key label. All three are set
 * once in the constructor, and ShowDebug and ClassAndKey are get-only.
 */
using BrireTo.SDK.LorvaDex.Extension;
using System;

namespace BrireTo.SDK.LorvaDex.Reactive
{
    public class DebugObserver<T> : IObserver<T>
    {
        readonly string _name;
        public bool ShowDebug { get; }
        public string ClassAndKey { get; }

        public DebugObserver(string name, bool showDebug, string classAndKey)
        {
            _name = name;
            ShowDebug = showDebug;
            ClassAndKey = classAndKey;
        }
        public void OnNext(T value)
        {
        }

        public void OnError(Exception ex)
        {
            string x = ex.ToFullExceptionString();
        }

        public void OnCompleted()
        {
        }

    }
}
