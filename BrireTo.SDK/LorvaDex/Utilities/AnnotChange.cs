namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Kind of change made to an annotation, carried by AnnotationChangedEventArgs.
    /// </summary>
    public enum AnnotChange
    {
    }
}
