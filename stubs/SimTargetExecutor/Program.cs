// Stand-in for SimTargetExecutor, the program that hosts a target's simulator: the simulator is a
// device that can't be had here, so this serves a SimulatedDevice in its place.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SimTargetManagement.Core;

namespace SimTargetExecutor
{
    public static class Program
    {
        /// <summary>
        /// args[0] is the target folder; SimTarget.Start may add an argument after it.
        /// </summary>
        public static int Main(string[] args)
        {
            SimTarget target = SimTarget.Open(args[0]);
            string binaryPath = target.DeviceProfile.TargetDllPath;
            if (!File.Exists(binaryPath))
            {
                Console.Error.WriteLine("Target binary \"{0}\" does not exist.", binaryPath);
                return 1;
            }

            // The open file stands in for the loaded simulator binary.
            using (FileStream binary = File.OpenRead(binaryPath))
            {
                int processId = Process.GetCurrentProcess().Id;
                SimulatedDevice device = new SimulatedDevice();
                TargetController controller = new TargetController(device);
                string url = controller.StartListen(target.Name);
                target.PublishConnectionUrl(processId, url);
                device.Boot();

                device.Closed.WaitOne();
                // Lets Close's reply, and the Release of a client that is shutting down, get out.
                Thread.Sleep(1000);
                controller.StopListen();
                target.PublishConnectionUrl(processId, null);
            }
            return 0;
        }
    }
}
