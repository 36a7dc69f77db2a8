namespace SimTargetManagement.Core
{
    /// <summary>
    /// A proxy of one part of a target, addressed by its proxy id.
    /// </summary>
    public interface ITargetProxy
    {
        string InvokeProxy(uint methodId, string invokeString);

        event PluginPropertyUpdateEventHandler PluginPropertyUpdateReceived;

        uint ProxyId { get; set; }
    }
}
