/*
 * Runs the built CheckConnection.exe under mono from a fresh temp folder, with its UrlVersionGet
 * setting pointed at a free loopback port through a side-by-side .config file. It then checks the
 * InternetError value under HKLM after each of two runs: one while an HttpListener answers, one
 * after the listener is disposed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

namespace LicenseClient.Tests
{
    public class CheckConnectionTests
    {
        private const string cRegKey = @"SOFTWARE\BRIRIVEX";

        /// <summary>
        /// Job 1: a run against a reachable version page writes "NoError"; a later run, with the
        /// server gone, replaces it with "Error".
        /// </summary>
        [Fact]
        public void RunWritesNoErrorWhileTheServerAnswersAndErrorOnceItIsGone()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "CheckConnection.exe");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CheckConnection.exe"), exe);
            // Binding port 0 lets the OS pick a free port; the listener is stopped again so the
            // HttpListener can take the same port.
            TcpListener portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            string server = "http://127.0.0.1:" + ((IPEndPoint)portFinder.LocalEndpoint).Port + "/";
            portFinder.Stop();
            File.WriteAllText(exe + ".config", "<configuration><appSettings><add key=\"UrlVersionGet\" value=\""
                + server + "license_server/web/site/version\" /></appSettings></configuration>");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(cRegKey))
            {
                // Seeding "Error" first means a later "NoError" can only have been written by the
                // first run.
                key.SetValue("InternetError", "Error");
            }

            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(server);
                listener.Start();
                // BeginGetContext is called once, so only the first request is answered.
                listener.BeginGetContext(iResult =>
                {
                    HttpListenerContext context = listener.EndGetContext(iResult);
                    // Any other path gets 404, so only a request to the configured version page
                    // counts as success.
                    context.Response.StatusCode = context.Request.Url.AbsolutePath == "/license_server/web/site/version" ? 200 : 404;
                    context.Response.Close();
                }, null);
                Run(exe);
            }
            Assert.Equal("NoError", ReadInternetError());

            // The listener is disposed by now, so the version request finds nothing on that port.
            Run(exe);
            Assert.Equal("Error", ReadInternetError());
        }

        private static object ReadInternetError()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(cRegKey))
            {
                return key.GetValue("InternetError");
            }
        }

        private static void Run(string iExe)
        {
            // The path is quoted because the temp folder may contain spaces; the wait is capped at
            // 60 seconds.
            using (Process process = Process.Start(new ProcessStartInfo("mono", "\"" + iExe + "\"") { UseShellExecute = false }))
            {
                // The exit code is not checked: Mono can abort its timer thread while the process
                // ends and then exits with 1 after the value has been written.
                Assert.True(process.WaitForExit(60000));
            }
        }
    }
}
