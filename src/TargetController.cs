using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Security.Principal;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Configuration;
using System.Collections;

namespace SimTargetManagement.Core
{
    /// <summary>
    /// Class representing a delegate for dealing with output messages
    /// </summary>
    /// <param name="sender">It raising the event</param>
    /// <param name="e">The output text associated with the event</param>
    /// <exception cref="System.InvalidOperationException">If the routine is unable to attach to the target output stream</exception>
    public delegate void GenericMessageEventHandler(Object sender,GenericMessageEventArgs e); 


    /// <summary>
    /// Class representing a delegate for dealing with screen update messages
    /// </summary>
    /// <param name="sender">It raising the event</param>
    /// <param name="e">Screen bits and dimensions</param>
    /// <exception cref="System.InvalidOperationException">If the routine is unable to attach to the target screen</exception>
    public delegate void ScreenUpdateEventHandler(Object sender,ScreenUpdateEventArgs e); 


    /// <summary>
    /// Class representing a delegate for dealing with target status change messages
    /// </summary>
    /// <param name="sender">It raising the event</param>
    /// <param name="e">The new target status</param>
    /// <exception cref="System.InvalidOperationException">If the routine is unable to attach to the target screen</exception>
    public delegate void TargetStatusEventHandler(Object sender, TargetStatusEventArgs e); 

    /// <summary>
    /// Class representing a delegate for dealing with plugin property updates
    /// </summary>
    /// <param name="sender">It raising the event</param>
    /// <param name="e">Name and value of the plugin setting changed</param>
    /// <exception cref="System.InvalidOperationException">If the routine is unable to attach to the target screen</exception>
    public delegate void PluginPropertyUpdateEventHandler(Object sender, PluginPropertyChangedEventArgs e); 

    /// <summary>
    /// TargetController delegating interface class
    /// </summary>
    /// <include file='Doc/TargetController.xml' path='doc/members/member[@name="T:TargetController"]/*' />
	public class TargetController : MarshalByRefObject,ITargetController
    {
        /// <summary>
        /// Event tigerred when output data is received from target
        /// </summary>
        /// <include file='Doc/TargetController.xml' path='doc/members/member[@name="E:TargetController.OutputReceived"]/*' />
        public event GenericMessageEventHandler OutputReceived;

        /// <summary>
        /// Event tigerred when screen update is received from target
        /// </summary>
        /// <include file='Doc/TargetController.xml' path='doc/members/member[@name="E:TargetController.ScreenUpdateReceived"]/*' />
        public event ScreenUpdateEventHandler ScreenUpdateReceived;

        /// <summary>
        /// Event tigerred when Target device status changes
        /// </summary>
        /// <include file='Doc/TargetController.xml' path='doc/members/member[@name="E:TargetController.TargetStatusReceived"]/*' />
        public event TargetStatusEventHandler TargetStatusReceived;

        /// <summary>
        /// Event tigerred when a plugin property of the target is updated
        /// </summary>
        /// <include file='Doc/TargetController.xml' path='doc/members/member[@name="E:TargetController.TargetStatusReceived"]/*' />
        public event PluginPropertyUpdateEventHandler PluginPropertyUpdateReceived;

        /// <summary>
        /// Starts true so the first AddRef always attaches this instance's handlers to the wrapped
        /// target.
        /// </summary>
        private bool _unsubscribed = true;
        /// <summary>
        ///     Default constructor-DONT WANT TO EXPOSE THIS ONE    
        /// </summary>
        /// <include file='Doc/TargetController.xml' path='doc/members/member[@name="M:TargetController.#ctor"]/*' />
        private TargetController()
        {
        }

        /// <summary>
        ///     Creates a TargetController
        /// </summary>
        /// <include file='Doc/TargetController.xml' path='doc/members/member[@name="M:TargetController.#ctor2"]/*' />
        public TargetController(ITargetController target)
        {
            // The public constructor rejects null, so _target is null only on instances made by
            // the private constructor; the delegating methods then return a default.
            if (target == null)
            {
                throw new ArgumentNullException("target", "Must be a valid reference to an object implementing ITargetController");
            }
            _target = target;
        }

        private System.Runtime.Remoting.Channels.IChannel _channel = null;
        private ObjRef _service = null;
        private ITargetController _target = null;
        private bool _usingTcp = false;

        /// <summary>
        /// Starts a TCP / IPC Channel & Listens to incoming Connections
        /// </summary>
        /// <include file='Doc/TargetController.xml' path='doc/members/member[@name="M:TargetController.StartListen"]/*' />
        public string StartListen(string targetName)
        {
            // Forward slashes become backslashes, so both spellings of a target name give the same
            // IPC port name.
            targetName = targetName.Replace("/", @"\");
            
            // open the configuration file
            System.Configuration.Configuration exeConfiguration =
                ConfigurationManager.OpenExeConfiguration(
                    Assembly.GetEntryAssembly().Location);

            // check if key configured in the config
            if (exeConfiguration != null)
            {
                // Checked before indexing, so an empty appSettings section leaves the channel
                // choice unchanged.
                if (exeConfiguration.AppSettings.Settings.Count > 0)
                {
                    // if found, set the var accordingly
                    KeyValueConfigurationElement channelSetting = exeConfiguration.AppSettings.Settings["RemotingChannel"];
                    // Only the exact value "IPC" is acted on; any other value, or a missing key,
                    // leaves _usingTcp as it is.
                    if (channelSetting != null && channelSetting.Value == "IPC")
                    {
                        _usingTcp = false;
                    }
                }
            }

            // Create the channel.
            var provider = new BinaryServerFormatterSinkProvider
            {
                TypeFilterLevel = TypeFilterLevel.Full
            };

            // The server sink above uses TypeFilterLevel.Full, which lets clients pass delegates
            // and object references when they subscribe to this controller's events.
            var sinkProvider = new BinaryClientFormatterSinkProvider();
            var props = new Hashtable();
            string remotingChannelName = @"target-remoting";
            if (_usingTcp)
            {
                // Port 0 lets the system pick a free TCP port; the URL returned below reports the
                // actual endpoint.
                props["port"] = 0;
                props["name"] = remotingChannelName;
                _channel = new TcpChannel(props, sinkProvider, provider);
            }
            else
            {
                // On production, IPC communication needs a different name for each user
                // that is using the target.
                remotingChannelName = targetName + "-remoting";
                // The port name comes from the target name, so each target gets its own pipe, e.g.
                // "MyTarget-remoting".
                props["portName"] = remotingChannelName;
                // The channel does not demand exclusive ownership of the pipe name.
                props["exclusiveAddressUse"] = false;
                string authorizedGroup;
                using (WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent())
                {
                    authorizedGroup = currentIdentity.Name;
                }
                // Pipe access is granted to the Windows account running this process.
                props["authorizedGroup"] = authorizedGroup;
                
                _channel = new IpcChannel(props, sinkProvider, provider);
            }

            //
            // Unregister our channel, if it is an older one
            //
            IChannel channel = ChannelServices.GetChannel(remotingChannelName);
            // RegisterChannel throws if a channel with this name is already registered, e.g. by an
            // earlier StartListen in this process, so the old channel is removed first.
            if (channel != null)
            {
                ChannelServices.UnregisterChannel(channel);
            }

            // The second argument is false, so the channel is registered without requiring secure
            // communication.
            ChannelServices.RegisterChannel(_channel, false);

            // Make our interface marshalle-able.
            _service = RemotingServices.Marshal(this, @"TargetController");

            // This instance is published under the URI "TargetController"; the first URL the
            // channel reports for it is returned.
            string[] urls = null;
            var tcpChannel = _channel as TcpChannel;
            if (_usingTcp)
            {
                if (tcpChannel != null)
                {
                    var store = (ChannelDataStore)tcpChannel.ChannelData;
                    foreach (string uri in store.ChannelUris)
                    {                      
                        Console.WriteLine("The channel URI is {0}.", uri);                    
                    }
                    urls = tcpChannel.GetUrlsForUri(@"TargetController");
                }
            }
            else
            {
                var ipcChannel = _channel as IpcChannel;
                if (ipcChannel != null)
                {
                    var store = (ChannelDataStore) ipcChannel.ChannelData;
                    foreach (string uri in store.ChannelUris)
                    {
                        Console.WriteLine("The channel URI is {0}.", uri);
                    }
                    urls = ipcChannel.GetUrlsForUri(@"TargetController");
                }
            }
            string objectUrl = "";
            // Returns an empty string, not null, when the channel reports no URL.
            if (urls != null && urls.Length > 0)
            {
                objectUrl = urls[0];
                Console.WriteLine("Object URL is {0}.", objectUrl);
            }
            
            // return the endpoint to the caller
            return objectUrl;
        }


        /// <summary>
        /// Stops listening to the TCP / IPC channel
        /// </summary>
        public void StopListen()
        {
            if (_service != null)
            {
                RemotingServices.Unmarshal(_service);
                _service = null;
            }

            // Disconnect stops remote calls from reaching this instance before its channel is
            // unregistered.
            RemotingServices.Disconnect(this);
            
            if (_channel != null)
            {
                ChannelServices.UnregisterChannel(_channel);
                // The fields are cleared so a second StopListen, or a later StartListen, does not
                // reuse the old channel.
                _channel = null;
            }
        }



        /// <summary>
        /// TargetController Class Delegator function to close 
        /// </summary>
        /// <param name="close">true or false</param>
        /// <include file='Doc/TargetController.xml' path='doc/members/member[@name="M:TargetController.Close(System.Boolean)"]/*' />
        public void Close(bool close)
        {
            // This and every delegating method below forward to the wrapped target only when it
            // exists; none throws for a missing target.
            if (_target != null)
            {
                _target.Close(close);
            }
        }


        /// <summary>
        /// TargetController Class Delegator function to Invoke target event
        /// </summary>
        /// <param name="eventId">Target specific value defining the event</param>
        /// <param name="eventParam">Target specific value associated with the event</param>
        /// <include file='Doc/TargetController.xml' path='doc/members/member[@name="M:TargetController.UserInvoke(System.UInt32,System.UInt32)"]/*' />
        public void UserInvoke(UInt32 eventId, UInt32 eventParam)
        {
            if (_target != null)
            {
                _target.UserInvoke(eventId, eventParam);
            }
        }

        /// <summary>
        /// TargetController  Class Generic Delegator function to Invoke target event
        /// </summary>
        /// <param name="eventId">Target specific value defining the event</param>
        /// <param name="eventString">Target specific value associated with the event passed as a string</param>
        /// <include file='Doc/TargetController.xml' path='doc/members/member[@name="M:TargetController.BrewStringInvoke(System.UInt32,System.String)"]/*' />
        public void BrewStringInvoke(UInt32 eventId, string eventString)
        {
            if (_target != null)
            {
                _target.BrewStringInvoke(eventId, eventString);
            }
        }

        /// <summary>
        /// TargetController  Class Generic Delegator function to Invoke target event
        /// </summary>
        /// <param name="eventId">Target specific value defining the event</param>
        /// <param name="eventString">Target specific value associated with the event passed as a string</param>
        /// <include file='Doc/TargetController.xml' path='doc/members/member[@name="M:TargetController.SimulatorStringInvoke(System.UInt32,System.String)"]/*' />
        public void SimulatorStringInvoke(UInt32 eventId, string eventString)
        {
            if (_target != null)
            {
                _target.SimulatorStringInvoke(eventId, eventString);
            }
        }

        /// <summary>
        /// TargetController  Class Generic Delegator function to retrieve plugin uis (Settings pages) of target
        /// </summary>
        /// <param name="pageNames">List of plug-in UI page names</param>
        /// <include file='Doc/TargetController.xml' path='doc/members/member[@name="M:TargetController.GetPlugInUIs(System.Collections.Generic.List{System.String}@)"]/*' />
        public void GetPlugInUIs(ref List<string> pageNames)
        {
            if (_target != null)
            {
                _target.GetPlugInUIs(ref pageNames);
            }
        }

        /// <summary>
        /// TargetController  Class Generic Delegator function to load a specific config ui
        /// </summary>
        /// <param name="pageName">page name to be loaded</param>
        /// <include file='Doc/TargetController.xml' path='doc/members/member[@name="M:TargetController.DisplayPlugInUI(System.String)"]/*' />
        public void DisplayPlugInUI(string pageName)
        {
            if (_target != null)
            {
                _target.DisplayPlugInUI(pageName);
            }
        }

        /// <summary>
        /// TargetController  Class Generic Delegator function for resizing screen
        /// </summary>
        /// <param name="width">New screen width</param>
        /// <param name="height">New screen width</param>
        /// <include file='Doc/TargetController.xml' path='doc/members/member[@name="M:TargetController.SetScreenProperty(System.Int32,System.Int32)"]/*' />
        public void SetScreenProperty(int width, int height)
        {
            if (_target != null)
            {
                _target.SetScreenProperty(width, height);
            }
        }

        /// <summary>
        /// TargetController Class Generic Delegator function for getting settings
        /// </summary>
        /// <param name="clsid">Class ID</param>
        /// <param name="key">Settings key</param>
        /// <returns>Setting</returns>
        /// <include file='Doc/TargetController.xml' path='doc/members/member[@name="M:TargetController.GetSettings(System.String,System.String)"]/*' />
        public string GetSettings(string clsid, string key)
        {
            // Returns an empty string when there is no target.
            if (_target != null)
            {
                return _target.GetSettings(clsid, key);
            }
            else return string.Empty;
        }

        /// <summary>
        /// TargetController Class Generic Delegator function for Invoking Proxy
        /// </summary>
        /// <param name="proxyId">Proxy ID</param>
        /// <param name="methodId">Method ID</param>
        /// <param name="invokeString">Parameters</param>
        /// <returns></returns>
        /// <include file='Doc/TargetController.xml' path='doc/members/member[@name="M:TargetController.InvokeProxy(System.UInt32,System.UInt32,System.String)"]/*' />
        public string InvokeProxy(UInt32 proxyId, UInt32 methodId, string invokeString)
        {
            if (_target != null)
            {
                return _target.InvokeProxy(proxyId, methodId, invokeString);
            }
            else return string.Empty;
        }

        /// <summary>
        /// TargetController Class Generic Delegator function for getting target status
        /// </summary>
        /// <returns>Target status</returns>
        /// <include file='Doc/TargetController.xml' path='doc/members/member[@name="M:TargetController.GetTargetStatus"]/*' />
        public TargetStatus GetTargetStatus()
        {
            // Without a target, the controller reports TargetNotConnected.
            if (_target != null)
            {
                return _target.GetTargetStatus();
            }
            else return TargetStatus.TargetNotConnected;
        }
        /// <summary>
        /// TargetController Class Generic Delegator function which sends cached screen
        /// </summary>
        /// <remarks>
        ///     This function will be used by TargetManagerDlg to get last screen in case it lostconnectivity with simulator and re-established it. 
        /// </remarks>
        /// <include file='Doc/TargetController.xml' path='doc/members/member[@name="M:TargetController.SendCachedScreen"]/*' />
        public void SendCachedScreen()
        {
            if (_target != null) _target.SendCachedScreen();
         }

        /// <summary>
        /// This property returns the reference count of the target controller
        /// </summary>
        /// <remarks>
        ///     The reference count represents the number of controls connected to the target controller
        /// </remarks>
        /// <include file='Doc/TargetController.xml' path='doc/members/member[@name="M:TargetController.GetRefereceCount"]/*' />
        public UInt32 GetRefereceCount()
        {
            // Returns 0 without a target.
            if (_target != null)
            {
                return _target.GetRefereceCount();
            }
            else return 0;
        }

        /// <summary>
        ///  Represents the method that will be increment the target controller reference count when a callback controll is connected
        /// </summary>
        /// <remarks>
        ///    Call this method whenever callback controls connect to communicate
        ///    Note: Call AddRef **AFTER** initialization is complete
        /// </remarks>
        /// <see cref="Release" />        
        /// <include file='Doc/TargetController.xml' path='doc/members/member[@name="M:TargetController.AddRef"]/*' />
        public UInt32 AddRef()
        {
            // Handlers are attached when the target has no references or this instance is not
            // subscribed, and always before the target's count is raised.
            if (_target != null)
            {
                //WINTEL-6700 - Defensive programming to ensure TargetController AddRef() is no-op if target
                //does not subscribe to the event
                if (_target.GetRefereceCount() == 0 || _unsubscribed)
                {
                    _target.OutputReceived += TargetOutputReceived;
                    _target.ScreenUpdateReceived += TargetScreenUpdateReceived;
					_target.TargetStatusReceived += TargetStatusEventReceived;
                    _target.PluginPropertyUpdateReceived += TargetPluginPropertyUpdateReceived;
                    _unsubscribed = false;
                }
                // Returns whatever the target's AddRef returns.
                return _target.AddRef();
            }
            else return 0;
        }

        /// <summary>
        ///  Represents the method that will be decrement the target controller reference count when a callback controll is disconnected
        /// </summary>
        /// <remarks>
        ///    Call this method whenever callback controls disconnect from communicate
        ///    Note: Call Release **BEFORE** object uninitialization
        /// </remarks>
        /// <see cref="AddRef" />        
        /// <include file='Doc/TargetController.xml' path='doc/members/member[@name="M:TargetController.Release"]/*' />
        public UInt32 Release()
        {
            if (_target != null)
            {
                // The target's count is released first. Handlers are detached only when it returns
                // 0 and this instance is subscribed, so events keep flowing while any reference
                // remains.
                var retVal = _target.Release();
                if (retVal == 0 && !_unsubscribed)
                {
                    _target.OutputReceived -= TargetOutputReceived;
                    _target.ScreenUpdateReceived -= TargetScreenUpdateReceived;
					_target.TargetStatusReceived -= TargetStatusEventReceived;
                    _target.PluginPropertyUpdateReceived -= TargetPluginPropertyUpdateReceived;
                    // Marks this instance unsubscribed so the next AddRef attaches the handlers
                    // again.
                    _unsubscribed = true;
                }
                return retVal;
            }
            else return 0;
        }

        /// <summary>
        /// Represents the method that will handle the OutputReceived event
        /// </summary>
        /// <param name="sender">Object sending the event</param>
        /// <param name="e">The event arguments</param>
        private void TargetOutputReceived(Object sender, GenericMessageEventArgs e)
        {
            // The event is raised again with this controller as sender; the target's sender is not
            // passed on.
            OnOutputReceived(e);
        }


        /// <summary>
        /// Represents the method that will raise the OutputReceived event
        /// </summary>
        /// <param name="eventArgs">The event arguments</param>
        protected virtual void OnOutputReceived(GenericMessageEventArgs eventArgs)
        {
            // The catch-all keeps a subscriber's exception from reaching the target that raised
            // the event. A throwing handler also skips the handlers after it in the invocation
            // list.
            if (OutputReceived != null)
                try
                {
                    OutputReceived(this, eventArgs);
                }
                catch
                {
                    // Ignore exceptions raised on unsafe events
                }
        }

        /// <summary>
        /// Represents the method that will handle the ScreenUpdateReceived event
        /// </summary>
        /// <param name="sender">Object sending the event</param>
        /// <param name="eventArgs">The event arguments</param>
        private void TargetScreenUpdateReceived(Object sender, ScreenUpdateEventArgs eventArgs)
        {
            OnscreenUpdateReceived(eventArgs);
        }

        /// <summary>
        /// Represents the method that will raise the ScreenUpdateReceived event
        /// </summary>
        /// <param name="eventArgs">The event arguments</param>
        protected virtual void OnscreenUpdateReceived(ScreenUpdateEventArgs eventArgs)
        {
            if (ScreenUpdateReceived != null)
                try
                {
                    ScreenUpdateReceived(this, eventArgs);
                }
                catch
                {
                    // Ignore exceptions raised on unsafe events
                }
        }

        /// <summary>
        /// Represents the method that will handle the TargetStatusReceived event
        /// </summary>
        /// <param name="sender">Object sending the event</param>
        /// <param name="eventArgs">The event arguments</param>
        private void TargetStatusEventReceived(Object sender, TargetStatusEventArgs eventArgs)
        {
            // Unlike output and screen updates, status and plugin property events are raised
            // directly here, with no overridable On method.
            if (TargetStatusReceived != null)
                try
                {
                    TargetStatusReceived(this, eventArgs);
                }
                catch
                {
                    // Ignore exceptions raised on unsafe events
                }
        }

        /// <summary>
        /// Represents the method that will handle the PluginPropertyUpdateReceived event
        /// </summary>
        /// <param name="sender">Object sending the event</param>
        /// <param name="eventArgs">The event arguments</param>
        private void TargetPluginPropertyUpdateReceived(Object sender, PluginPropertyChangedEventArgs eventArgs)
        {
            if (PluginPropertyUpdateReceived != null)
                try
                {
                    PluginPropertyUpdateReceived(this, eventArgs);
                }
                catch
                {
                    // Ignore exceptions raised on unsafe events
                }
        }

        /// <summary>
        ///     Override InitializeLifetimeService to tell the CLR that the object should not time out.
        /// </summary>
        /// <remarks>Returning a null LifetimeService keeps your object alive forever.</remarks>
		/// <include file='Doc/TargetController.xml' path='doc/members/member[@name="M:TargetController.InitializeLifetimeService"]/*' />
        public override Object InitializeLifetimeService()
        {
            // With a null lease, the remoting lifetime service never releases this object; it
            // stays reachable until StopListen disconnects it.
            return null;
        }
    }
}
