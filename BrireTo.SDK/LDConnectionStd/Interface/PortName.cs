namespace BrireTo.SDK.LDConnectionStd.Interface
{
    /// <summary>
    /// The servers that keep one port, taken from the block of named ports, for the life of a
    /// PortProvider.
    /// </summary>
    public enum PortName
    {
        ConnectionServer,
        AutomationServer,
        Hld
    }
}
