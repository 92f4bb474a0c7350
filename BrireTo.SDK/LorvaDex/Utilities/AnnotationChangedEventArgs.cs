/*
 * Event data carrying a single AnnotChange value in a public field.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class AnnotationChangedEventArgs : EventArgs
    {
        public AnnotChange noteChange;
    }
}
