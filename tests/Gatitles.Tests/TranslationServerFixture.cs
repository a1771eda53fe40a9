/*
 * Runs the translation server from stubs on a free loopback port for one test class. While the
 * fixture lives, its address is published through GATITLES_TRANSLATION_HOST, and Dispose clears
 * the variable and closes the listener.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Gatitles.Stubs;

namespace Gatitles.Tests
{
    /// <summary>
    /// Starts the translation stand-in (stubs/TranslationServer) on a free local port and points
    /// TranslatorService's fixed endpoints at it.
    /// </summary>
    public sealed class TranslationServerFixture : IDisposable
    {
        public readonly string Host;
        private readonly HttpListener _listener;

        public TranslationServerFixture()
        {
            Host = "http://127.0.0.1:" + FreePort();
            _listener = TranslationServer.Start(new Uri(Host).Port);
            Environment.SetEnvironmentVariable("GATITLES_TRANSLATION_HOST", Host);
        }

        /// <summary>
        /// Binding to port 0 lets the system pick an unused port, which is read back and released.
        /// Tests also use it to get a port with nothing listening.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("GATITLES_TRANSLATION_HOST", null);
            _listener.Close();
        }
    }
}
