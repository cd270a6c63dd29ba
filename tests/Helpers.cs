/*
 * Gives the network tests an unused loopback port and a bounded polling wait, since the events
 * being waited for arrive on other threads.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace Tests
{
    static class Helpers
    {
        public static int FreePort()
        {
            // Binding to port 0 makes the system pick a free port. Stopping the listener releases
            // the port so the test can bind it next.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Polls (pumping window messages) until the condition holds or 10 s pass.</summary>
        public static bool WaitUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > 10000)
                    return false;
                // Window messages are processed between checks, so the waiting thread keeps its
                // message loop running.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
