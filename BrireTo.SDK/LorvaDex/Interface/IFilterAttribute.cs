namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// An attribute that keeps a member for one value, such as a meter type.
    /// </summary>
    public interface IFilterAttribute<T>
    {
        T Value { get; }
    }
}
