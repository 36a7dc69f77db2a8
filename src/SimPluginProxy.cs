namespace SimTargetManagement.Core
{
    using System;
    /// <summary>
    /// Forwards calls for one plugin to its SimTarget and passes on that target's plugin property
    /// updates.
    /// </summary>
    public class SimPluginProxy : ITargetProxy
    {     
        private SimTarget _target = null;
        private UInt32 _proxyId = 0;
        public event PluginPropertyUpdateEventHandler PluginPropertyUpdateReceived;

        public SimPluginProxy(UInt32 proxyId, SimTarget target)
        {
            _proxyId = proxyId;
            _target = target;
            // The target keeps a reference to this proxy through this handler, and nothing shown
            // ever removes it, so the proxy lives as long as the target does.
            _target.PluginPropertyUpdateReceived += new PluginPropertyUpdateEventHandler(TargetPluginPropertyUpdateReceived);
        }

        public string InvokeProxy(UInt32 methodId, string invokeString)
        {
            // Calls before the target is initialized are not forwarded; the caller gets a status
            // text instead of a result.
            if (_target.SimTargetStatus == TargetStatus.TargetInitialized)
                return _target.InvokeProxy(_proxyId, methodId, invokeString);
            else return "Target not Initialized";
        }

        public uint ProxyId
        {
            get { return _proxyId; }
            set { _proxyId = value; }
        }

        void TargetPluginPropertyUpdateReceived(object sender, PluginPropertyChangedEventArgs eventArgs)
        {
            // Every update from the target is passed on without filtering by ProxyID, so
            // subscribers receive other plugins' changes too. The event is copied to a local
            // because handlers can be removed concurrently.
            PluginPropertyUpdateEventHandler handler = PluginPropertyUpdateReceived;
            if(handler != null)
                handler(sender, eventArgs);
        }
    }
}
