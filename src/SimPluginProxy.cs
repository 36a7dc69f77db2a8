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
        private event PluginPropertyUpdateEventHandler _pluginPropertyUpdateEventHandler;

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

        public event PluginPropertyUpdateEventHandler PluginPropertyUpdateReceived
        {
            add
            {
                // Lock-free add: build the combined delegate, then swap it in only if the field
                // still holds the delegate it was built from; otherwise retry with the newer
                // value. Concurrent subscribers are never lost.
                PluginPropertyUpdateEventHandler handler = _pluginPropertyUpdateEventHandler;
                PluginPropertyUpdateEventHandler _newHandler;
                do
                {
                    _newHandler = handler;
                    PluginPropertyUpdateEventHandler _sum = (PluginPropertyUpdateEventHandler)System.Delegate.Combine(_newHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref _pluginPropertyUpdateEventHandler, _sum, _newHandler);
                } while (handler != _newHandler);
            }
            remove
            {
                PluginPropertyUpdateEventHandler handler = _pluginPropertyUpdateEventHandler;
                PluginPropertyUpdateEventHandler _newHandler;               
                do
                {
                    _newHandler = handler;
                    PluginPropertyUpdateEventHandler _sum = (PluginPropertyUpdateEventHandler)System.Delegate.Remove(_newHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref _pluginPropertyUpdateEventHandler, _sum, _newHandler);
                } while (handler != _newHandler);
            }
        }

        public uint ProxyId
        {
            get { return _proxyId; }
            set { _proxyId = value; }
        }

        void TargetPluginPropertyUpdateReceived(object sender, PluginPropertyChangedEventArgs eventArgs)
        {
            // Every update from the target is passed on without filtering by ProxyID, so
            // subscribers receive other plugins' changes too. The field is copied to a local
            // because handlers can be removed concurrently.
            PluginPropertyUpdateEventHandler handler = _pluginPropertyUpdateEventHandler;
            if(handler != null)
                handler(sender, eventArgs);
        }
    }
}
