/*
 * Client side of a remote target controller. Connect first makes sure this process has one IPC
 * channel that can receive callbacks. It then gets a remoting proxy for the controller at the url,
 * hooks the four forwarding handlers onto the remote events and adds a reference. Every
 * ITargetController call is passed straight to the remote object, and each remote event is raised
 * again with this object as sender. Disconnect on the same instance undoes the subscriptions and
 * releases the reference.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;

namespace SimTargetManagement.Core
{
    /// <summary>
    /// Client side of a TargetController served over Remoting: hands each call on to the remote
    /// controller and raises the remote controller's events again as its own.
    /// </summary>
    public class TargetControllerProxy : MarshalByRefObject, ITargetController
    {
        /// <summary>
        /// The callback channel is shared by every proxy in the process; the lock makes only one
        /// thread register it.
        /// </summary>
        private static readonly object _channelLock = new object();
        private static IChannel _callbackChannel = null;

        private ITargetController _remote;

        public event GenericMessageEventHandler OutputReceived;
        public event ScreenUpdateEventHandler ScreenUpdateReceived;
        public event TargetStatusEventHandler TargetStatusReceived;
        public event PluginPropertyUpdateEventHandler PluginPropertyUpdateReceived;

        private TargetControllerProxy(ITargetController remote)
        {
            _remote = remote;
        }

        /// <summary>
        /// Connects to the TargetController served at url, subscribes to its events and adds a
        /// reference to it. name is the target's name, used in the error raised on failure.
        /// </summary>
        public static TargetControllerProxy Connect(string url, string name)
        {
            RegisterCallbackChannel();
            try
            {
                // Activator.GetObject only builds a proxy without contacting the server, so an
                // unreachable url first fails at the subscriptions below, still inside the try.
                // Any failure there is wrapped in ConnectionException.
                ITargetController remote = (ITargetController)Activator.GetObject(typeof(ITargetController), url);
                TargetControllerProxy proxy = new TargetControllerProxy(remote);
                remote.OutputReceived += proxy.RemoteOutputReceived;
                remote.ScreenUpdateReceived += proxy.RemoteScreenUpdateReceived;
                remote.TargetStatusReceived += proxy.RemoteTargetStatusReceived;
                remote.PluginPropertyUpdateReceived += proxy.RemotePluginPropertyUpdateReceived;
                // AddRef comes after all subscriptions, so a connection that fails while
                // subscribing adds no reference.
                remote.AddRef();
                return proxy;
            }
            catch (Exception ex)
            {
                throw new ConnectionException(string.Format("Unable to connect to target \"{0}\" at {1}.", name, url), ex);
            }
        }

        /// <summary>
        /// The events come back from the simulator's process, so this process needs a channel that
        /// listens too; it is registered once.
        /// </summary>
        private static void RegisterCallbackChannel()
        {
            lock (_channelLock)
            {
                if (_callbackChannel != null)
                {
                    return;
                }

                Hashtable props = new Hashtable();
                props["name"] = "target-remoting-client";
                // The process id plus a fresh GUID keeps the pipe name unique, so two clients on
                // one machine, or repeated runs, do not collide.
                props["portName"] = string.Format("target-remoting-client-{0}-{1}", Process.GetCurrentProcess().Id, Guid.NewGuid().ToString("N"));
                BinaryServerFormatterSinkProvider provider = new BinaryServerFormatterSinkProvider();
                // Full deserialization lets incoming callbacks carry references to
                // MarshalByRefObject arguments such as TargetStatusEventArgs, which the Low level
                // refuses.
                provider.TypeFilterLevel = TypeFilterLevel.Full;
                _callbackChannel = new IpcChannel(props, new BinaryClientFormatterSinkProvider(), provider);
                // The second argument turns off the channel's security (authentication and
                // encryption).
                ChannelServices.RegisterChannel(_callbackChannel, false);
            }
        }

        /// <summary>
        /// Closes the target.
        /// </summary>
        public void Close()
        {
            // Shorthand for Close(true).
            _remote.Close(true);
        }

        /// <summary>
        /// Unsubscribes from the remote events and releases this reference; returns what Release
        /// returned.
        /// </summary>
        public uint Disconnect()
        {
            // Removing the same method groups of this instance detaches exactly the delegates
            // Connect added.
            _remote.OutputReceived -= RemoteOutputReceived;
            _remote.ScreenUpdateReceived -= RemoteScreenUpdateReceived;
            _remote.TargetStatusReceived -= RemoteTargetStatusReceived;
            _remote.PluginPropertyUpdateReceived -= RemotePluginPropertyUpdateReceived;
            // The count returned is the remote controller's count after this release.
            return _remote.Release();
        }

        public void Close(bool close) { _remote.Close(close); }
        public void UserInvoke(uint eventId, uint eventParam) { _remote.UserInvoke(eventId, eventParam); }
        public void BrewStringInvoke(uint eventId, string eventString) { _remote.BrewStringInvoke(eventId, eventString); }
        public void SimulatorStringInvoke(uint eventId, string eventString) { _remote.SimulatorStringInvoke(eventId, eventString); }
        public void GetPlugInUIs(ref List<string> pageNames) { _remote.GetPlugInUIs(ref pageNames); }
        public void DisplayPlugInUI(string pageName) { _remote.DisplayPlugInUI(pageName); }
        public void SetScreenProperty(int width, int height) { _remote.SetScreenProperty(width, height); }
        public string GetSettings(string clsid, string key) { return _remote.GetSettings(clsid, key); }
        public string InvokeProxy(uint proxyId, uint methodId, string invokeString) { return _remote.InvokeProxy(proxyId, methodId, invokeString); }
        public TargetStatus GetTargetStatus() { return _remote.GetTargetStatus(); }
        public void SendCachedScreen() { _remote.SendCachedScreen(); }
        public uint GetRefereceCount() { return _remote.GetRefereceCount(); }
        public uint AddRef() { return _remote.AddRef(); }
        public uint Release() { return _remote.Release(); }

        public void RemoteOutputReceived(object sender, GenericMessageEventArgs e)
        {
            // Copying the delegate first means an unsubscribe between the null check and the call
            // cannot cause a null call.
            GenericMessageEventHandler handler = OutputReceived;
            // Subscribers see the proxy, not the remote controller, as sender.
            if (handler != null) handler(this, e);
        }

        public void RemoteScreenUpdateReceived(object sender, ScreenUpdateEventArgs e)
        {
            ScreenUpdateEventHandler handler = ScreenUpdateReceived;
            if (handler != null) handler(this, e);
        }

        public void RemoteTargetStatusReceived(object sender, TargetStatusEventArgs e)
        {
            TargetStatusEventHandler handler = TargetStatusReceived;
            if (handler != null) handler(this, e);
        }

        public void RemotePluginPropertyUpdateReceived(object sender, PluginPropertyChangedEventArgs e)
        {
            PluginPropertyUpdateEventHandler handler = PluginPropertyUpdateReceived;
            if (handler != null) handler(this, e);
        }

        /// <summary>
        /// The simulator calls back into this object for as long as it is connected.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            // A null lease never expires, so the remote side's callbacks keep reaching this object
            // until it is disconnected.
            return null;
        }
    }
}
