/*
 * Remote control of a running simulation target. Four events push output, screen frames, status
 * changes and plug-in property changes back to the client. The methods send input, query status
 * and settings, call proxies by id and method, and count references through AddRef and Release.
 */
using System.Collections.Generic;

namespace SimTargetManagement.Core
{
    /// <summary>
    /// Control of a running simulation target; TargetController serves one over Remoting.
    /// </summary>
    public interface ITargetController
    {
        event GenericMessageEventHandler OutputReceived;
        event ScreenUpdateEventHandler ScreenUpdateReceived;
        event TargetStatusEventHandler TargetStatusReceived;
        event PluginPropertyUpdateEventHandler PluginPropertyUpdateReceived;

        void Close(bool close);
        void UserInvoke(uint eventId, uint eventParam);
        void BrewStringInvoke(uint eventId, string eventString);
        void SimulatorStringInvoke(uint eventId, string eventString);
        void GetPlugInUIs(ref List<string> pageNames);
        void DisplayPlugInUI(string pageName);
        void SetScreenProperty(int width, int height);
        string GetSettings(string clsid, string key);
        /// <summary>
        /// Proxy id 0 with a MethodID value, or 0 to start a program, addresses the target proxy
        /// itself.
        /// </summary>
        string InvokeProxy(uint proxyId, uint methodId, string invokeString);
        TargetStatus GetTargetStatus();
        void SendCachedScreen();
        uint GetRefereceCount();
        uint AddRef();
        uint Release();
    }
}
