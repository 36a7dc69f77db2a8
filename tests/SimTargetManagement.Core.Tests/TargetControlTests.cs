/*
 * Exercises a live target. Each test instance builds a fresh repository, creates a target with a
 * random eight-hex-digit name, starts its executor and injects that process into the target by
 * reflection. Dispose kills the executor and deletes the repository. Most tests first connect and
 * poll until the target reports initialized, then drive programs, applets, plugin proxies,
 * connection settings and shutdown through the SimTarget API. One test talks to the executor's
 * controller directly, through TargetControllerProxy at the URL it publishes. Every wait is a
 * bounded poll or an event wait with a timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace SimTargetManagement.Core.Tests
{
    /// <summary>
    /// Each test runs the SimTargetExecutor stand-in on a new target and ends it.
    /// </summary>
    public sealed class TargetControlTests : IDisposable
    {
        /// <summary>
        /// The value the executor reports for its connection string setting; both the raw settings
        /// query and AvailableConnections are checked against it.
        /// </summary>
        private const string ConnectionString = "localhost:9540";
        private readonly Repository _repository = new Repository();
        private readonly SimTarget _target;
        private readonly Process _executor;

        public TargetControlTests()
        {
            // Eight hex digits of a new GUID keep target names distinct between test instances.
            _target = _repository.Create("Sim" + Guid.NewGuid().ToString("N").Substring(0, 8));
            _executor = StartExecutor(_target);
        }

        public void Dispose()
        {
            // Kill runs only if the process is still running, since Kill on an exited process
            // throws. The bounded wait lets the process end before the repository folder is
            // deleted.
            if (!_executor.HasExited)
                _executor.Kill();
            _executor.WaitForExit(5000);
            _repository.Dispose();
        }

        /// <summary>
        /// Starts the executor as SimTarget.Start does and hands it to the target. This stands in
        /// for Windows' module list, through which SimTarget.GetProcess finds the executor that
        /// loaded the target's binary; Mono names no module of another process apart.
        /// </summary>
        private static Process StartExecutor(SimTarget target)
        {
            Process process = new Process();
            process.StartInfo.FileName = target.TargetExecutorPath;
            // Quoting the path keeps a target directory that contains spaces as a single argument.
            process.StartInfo.Arguments = string.Format("\"{0}\"", target.DirectoryPath);
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            process.Start();
            // Setting the private _process field directly makes the target use this process
            // without starting or searching for one itself.
            typeof(SimTarget).GetField("_process", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, process);
            return process;
        }

        private void ConnectInitialized()
        {
            Assert.True(_target.ConnectToRunningTarget(15000));
            // Up to 100 polls of 100 ms, about ten seconds, for the status to become initialized.
            // The loop asserts nothing, so if the target never initializes, a later call fails
            // instead.
            for (int i = 0; i < 100 && _target.SimTargetStatus != TargetStatus.TargetInitialized; i++)
                Thread.Sleep(100);
        }

        [Fact]
        public void TheExecutorServesItsDeviceAtThePublishedUrl()
        {
            string url = "";
            // An empty string means the executor has not published its URL yet. The loop tries up
            // to 150 times, about 15 seconds, with a 100 ms sleep after each try.
            for (int i = 0; i < 150 && url == ""; i++, Thread.Sleep(100))
                url = _target.GetConnectionUrl(_executor.Id);
            Assert.EndsWith("/TargetController", url);

            TargetControllerProxy controller = TargetControllerProxy.Connect(url, _target.Name);
            Assert.NotEqual(TargetStatus.TargetNotConnected, controller.GetTargetStatus());
            Assert.Equal(ConnectionString, controller.GetSettings("0x0", "/SimGWServer/settings/ConnectionString"));

            string output = null;
            ManualResetEvent received = new ManualResetEvent(false);
            controller.OutputReceived += (sender, e) => { output = e.Message; received.Set(); };
            controller.UserInvoke(5, 7);
            Assert.True(received.WaitOne(5000));
            Assert.Equal("UserInvoke 5 7", output);

            // The count starts at one for this connection: AddRef raises it to 2, Release returns
            // it to 1 and Disconnect drops it to 0.
            Assert.Equal(1u, controller.GetRefereceCount());
            Assert.Equal(2u, controller.AddRef());
            Assert.Equal(1u, controller.Release());
            Assert.Equal(0u, controller.Disconnect());
        }

        [Fact]
        public void WaitForInitializationToCompleteConnectsAndSeesTheTargetInitialized()
        {
            Assert.True(_target.WaitForInitializationToComplete(15000));
        }

        /// <summary>
        /// The device is closed as the target connects, so it never initializes; its executor's
        /// exit reports the target not connected, which must not end the wait.
        /// </summary>
        [Fact]
        public void WaitForInitializationToCompleteTimesOutWhenTheTargetExitsUninitialized()
        {
            _target.StatusUpdated += (sender, e) =>
            {
                if (e.Message == "Connection successful.")
                    TargetControllerProxy.Connect(_target.GetConnectionUrl(_executor.Id), _target.Name).Close(true);
            };
            Assert.False(_target.WaitForInitializationToComplete(5000));
            // When the wait returns false, the executor has already ended.
            Assert.True(_executor.HasExited);
        }

        [Fact]
        public void ProgramsStartRunAndEndByHandle()
        {
            ConnectInitialized();
            // Handles are nonzero and distinct. Ending a program twice returns false the second
            // time, and ending one program leaves the other running.
            uint clock = _target.StartProgram("clock", "--large");
            uint calculator = _target.StartProgram("calculator", null);
            Assert.NotEqual(0u, clock);
            Assert.NotEqual(clock, calculator);
            Assert.True(_target.IsProgramRunning(clock));
            Assert.True(_target.EndProgram(clock));
            Assert.False(_target.IsProgramRunning(clock));
            Assert.False(_target.EndProgram(clock));
            Assert.True(_target.IsProgramRunning(calculator));
        }

        [Fact]
        public void AppletsStartAndStopByClsidAndNonIntegersAreRefused()
        {
            ConnectInitialized();
            // The applet started with clsid 4660 is stopped by the string "4660", while "x4660" is
            // refused. StartApplet also refuses the non-integer last argument "one" and starts
            // nothing.
            Assert.True(_target.StartApplet(4660, "fast", "1"));
            Assert.True(_target.IsAppletRunning(4660));
            Assert.True(_target.StopApplet("4660"));
            Assert.False(_target.IsAppletRunning(4660));
            Assert.False(_target.StartApplet(4661, null, "one"));
            Assert.False(_target.IsAppletRunning(4661));
            Assert.False(_target.StopApplet("x4660"));
        }

        [Fact]
        public void PluginProxiesChangeValuesAndReportTheChange()
        {
            ConnectInitialized();
            Dictionary<uint, SimPluginProxy> plugins = _target.SimPluginProxyMap;
            // The map is keyed by proxy id. The keys are sorted before comparing because
            // dictionary key order is not defined.
            Assert.Equal(new uint[] { 4096, 4097 }, plugins.Keys.OrderBy(k => k));

            string change = null;
            ManualResetEvent received = new ManualResetEvent(false);
            plugins[4096].PluginPropertyUpdateReceived += (sender, e) => { change = e.ProxyID + ":" + e.Field; received.Set(); };
            // InvokeProxy returns the field's previous value: empty before the first set, then
            // "on" when it is set to "off". The update event reports the proxy id and field number
            // as "4096:7".
            Assert.Equal("", plugins[4096].InvokeProxy(7, "on"));
            Assert.True(received.WaitOne(5000));
            Assert.Equal("4096:7", change);
            Assert.Equal("on", plugins[4096].InvokeProxy(7, "off"));
        }

        [Fact]
        public void AvailableConnectionsGivesTheConfiguredConnectionString()
        {
            ConnectInitialized();
            Dictionary<string, string> connections = new Dictionary<string, string>();
            // Passed by ref; the target fills the dictionary, and the connection string is under
            // the "Connect" key.
            _target.AvailableConnections(ref connections);
            Assert.Equal(ConnectionString, connections["Connect"]);
        }

        [Fact]
        public void ShutDownEndsTheExecutorAndKillEndsARunningOne()
        {
            ConnectInitialized();
            // A clean shutdown ends the executor with exit code 0. The same target then gets a
            // fresh executor, to show that Kill ends a running one.
            Assert.True(_target.ShutDown(15000));
            Assert.True(_executor.HasExited);
            Assert.Equal(0, _executor.ExitCode);

            Process second = StartExecutor(_target);
            try
            {
                Assert.True(_target.ConnectToRunningTarget(15000));
                _target.Kill(0);
                Assert.True(second.WaitForExit(5000));
            }
            finally
            {
                // If the process is still running after the wait, it is killed here so the test
                // leaves no process behind.
                if (!second.HasExited)
                    second.Kill();
            }
        }
    }
}
