namespace BrireTo.SDK.LDConnectionStd.Interface
{
    /// <summary>
    /// Hands out local ports that neither the machine nor this provider is using.
    /// </summary>
    public interface IPortProvider
    {
        ushort GetNextAvailablePort();

        ushort GetNextAvailablePort(ushort basePort, ushort maxPort = ushort.MaxValue);

        ushort GetNamedPort(PortName name);

        void ReturnPort(ushort port);

        bool IsPortAvailable(ushort port);
    }
}
