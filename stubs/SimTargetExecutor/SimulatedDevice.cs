// Stand-in for the device simulator that SimTargetExecutor hosts: it keeps the state that the
// calls set (programs, applets, plug-in values, screen size) and answers from it.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading;
using SimTargetManagement.Core;

namespace SimTargetExecutor
{
    public class SimulatedDevice : MarshalByRefObject, ITargetController
    {
        private const uint TargetProxyId = 0;
        private const uint StartProgramMethod = 0;
        private const int BootMilliseconds = 1000;

        private readonly object _lock = new object();
        private TargetStatus _status = TargetStatus.TargetNotInitialized;
        private uint _references;
        private uint _nextProgramHandle = 1;
        private readonly Dictionary<uint, string> _programs = new Dictionary<uint, string>();
        private readonly HashSet<int> _applets = new HashSet<int>();
        private readonly Dictionary<uint, Dictionary<uint, string>> _plugIns = new Dictionary<uint, Dictionary<uint, string>>();
        private int _width = 240;
        private int _height = 320;
        private Timer _bootTimer;

        public readonly ManualResetEvent Closed = new ManualResetEvent(false);

        public event GenericMessageEventHandler OutputReceived;
        public event ScreenUpdateEventHandler ScreenUpdateReceived;
        public event TargetStatusEventHandler TargetStatusReceived;
        public event PluginPropertyUpdateEventHandler PluginPropertyUpdateReceived;

        public SimulatedDevice()
        {
            string plugIns = ConfigurationManager.AppSettings["PlugIns"] ?? string.Empty;
            foreach (string id in plugIns.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                _plugIns[uint.Parse(id)] = new Dictionary<uint, string>();
            }
        }

        /// <summary>
        /// The device initializes a moment after it is started, and says so.
        /// </summary>
        public void Boot()
        {
            _bootTimer = new Timer(state =>
            {
                lock (_lock)
                {
                    _status = TargetStatus.TargetInitialized;
                }
                TargetStatusEventHandler handler = TargetStatusReceived;
                if (handler != null)
                    handler(this, new TargetStatusEventArgs((int)TargetStatus.TargetInitialized));
            }, null, BootMilliseconds, Timeout.Infinite);
        }

        /// <summary>
        /// A device closed while it boots never initializes.
        /// </summary>
        public void Close(bool close)
        {
            lock (_lock)
            {
                if (_bootTimer != null)
                    _bootTimer.Dispose();
            }
            Closed.Set();
        }

        public void UserInvoke(uint eventId, uint eventParam)
        {
            Output(string.Format("UserInvoke {0} {1}", eventId, eventParam));
        }

        public void BrewStringInvoke(uint eventId, string eventString)
        {
            Output(string.Format("BrewStringInvoke {0} {1}", eventId, eventString));
        }

        public void SimulatorStringInvoke(uint eventId, string eventString)
        {
            Output(string.Format("SimulatorStringInvoke {0} {1}", eventId, eventString));
        }

        public void DisplayPlugInUI(string pageName)
        {
            Output("DisplayPlugInUI " + pageName);
        }

        public void GetPlugInUIs(ref List<string> pageNames)
        {
            lock (_lock)
            {
                foreach (uint id in _plugIns.Keys)
                    pageNames.Add(id.ToString());
            }
        }

        public void SetScreenProperty(int width, int height)
        {
            lock (_lock)
            {
                _width = width;
                _height = height;
            }
        }

        /// <summary>
        /// A blank 16-bit frame of the current screen size.
        /// </summary>
        public void SendCachedScreen()
        {
            int width, height;
            lock (_lock)
            {
                width = _width;
                height = _height;
            }
            ScreenUpdateEventHandler handler = ScreenUpdateReceived;
            if (handler != null)
                handler(this, new ScreenUpdateEventArgs(new byte[width * 2 * height], width, height, 3, width * 2, 0));
        }

        public string GetSettings(string clsid, string key)
        {
            return ConfigurationManager.AppSettings[key] ?? string.Empty;
        }

        public string InvokeProxy(uint proxyId, uint methodId, string invokeString)
        {
            if (proxyId == TargetProxyId)
            {
                lock (_lock)
                {
                    return InvokeTarget(methodId, invokeString);
                }
            }

            string previous;
            lock (_lock)
            {
                Dictionary<uint, string> values;
                if (!_plugIns.TryGetValue(proxyId, out values))
                    return string.Empty;
                values.TryGetValue(methodId, out previous);
                values[methodId] = invokeString;
            }
            PluginPropertyUpdateEventHandler handler = PluginPropertyUpdateReceived;
            if (previous != invokeString && handler != null)
                handler(this, new PluginPropertyChangedEventArgs((int)proxyId, methodId.ToString()));
            return previous ?? string.Empty;
        }

        /// <summary>
        /// Programs: "name[;arguments]" gives a handle, the other calls take it. Applets:
        /// "clsid[;argument][;flag]" launches, the other calls take the clsid.
        /// </summary>
        private string InvokeTarget(uint methodId, string invokeString)
        {
            uint handle;
            int clsid;
            switch (methodId)
            {
                case StartProgramMethod:
                    handle = _nextProgramHandle++;
                    _programs[handle] = invokeString;
                    return handle.ToString();
                case (uint)MethodID.CheckIfProgramIsRunning:
                    return Answer(uint.TryParse(invokeString, out handle) && _programs.ContainsKey(handle));
                case (uint)MethodID.TerminateProgram:
                    return Answer(uint.TryParse(invokeString, out handle) && _programs.Remove(handle));
                case (uint)MethodID.LaunchApplet:
                    return Answer(int.TryParse(invokeString.Split(';')[0], out clsid) && _applets.Add(clsid));
                case (uint)MethodID.CheckIfAppletIsRunning:
                    return Answer(int.TryParse(invokeString, out clsid) && _applets.Contains(clsid));
                case (uint)MethodID.TerminateApplet:
                    return Answer(int.TryParse(invokeString, out clsid) && _applets.Remove(clsid));
                default:
                    return string.Empty;
            }
        }

        private static string Answer(bool value)
        {
            return value ? "true" : "false";
        }

        public TargetStatus GetTargetStatus()
        {
            lock (_lock)
            {
                return _status;
            }
        }

        public uint GetRefereceCount()
        {
            lock (_lock)
            {
                return _references;
            }
        }

        public uint AddRef()
        {
            lock (_lock)
            {
                return ++_references;
            }
        }

        public uint Release()
        {
            lock (_lock)
            {
                if (_references > 0)
                    _references--;
                return _references;
            }
        }

        private void Output(string message)
        {
            GenericMessageEventHandler handler = OutputReceived;
            if (handler != null)
                handler(this, new GenericMessageEventArgs(message));
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
