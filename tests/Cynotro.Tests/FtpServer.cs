/*
 * Builds the served tree before the server starts: software.json and firmware.json serialized from
 * the two arguments, plus empty software and firmware folders under Release, where tests add their
 * files. The constructor returns only once port 2121 accepts a TCP connection, and Dispose ends
 * the Python process.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using Newtonsoft.Json;

namespace Cynotro.Tests
{
    /// <summary>
    /// ftpserver.py (Debian's pyftpdlib) on 127.0.0.1:2121 with the account of the tests' settings,
    /// serving app/release from a folder of the test's own, until disposed.
    /// </summary>
    sealed class FtpServer : IDisposable
    {
        readonly Process process;

        public string Release { get; }

        public FtpServer(object software, object firmware)
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            this.Release = Directory.CreateDirectory(Path.Combine(root, "app", "release")).FullName;
            Directory.CreateDirectory(Path.Combine(this.Release, "software"));
            Directory.CreateDirectory(Path.Combine(this.Release, "firmware"));
            File.WriteAllText(Path.Combine(this.Release, "software.json"), JsonConvert.SerializeObject(software));
            File.WriteAllText(Path.Combine(this.Release, "firmware.json"), JsonConvert.SerializeObject(firmware));

            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ftpserver.py");
            // Arguments go as root, port, user and password. Root is the temp folder, not Release,
            // so the server sees app/release below it.
            this.process = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"\"{script}\" \"{root}\" 2121 {ConfigurationManager.AppSettings["UpdateUser"]} {ConfigurationManager.AppSettings["UpdatePassword"]}")
            {
                UseShellExecute = false,
                RedirectStandardError = true
            });
            // Standard error is redirected and drained into an empty handler, so its output is
            // discarded while the pipe is still read.
            this.process.ErrorDataReceived += (s, e) => { };
            this.process.BeginErrorReadLine();
            Wait.Until(() =>
            {
                try
                {
                    // Connecting throws SocketException until the server listens, and Wait.Until
                    // keeps polling this until it returns true.
                    using (new TcpClient("127.0.0.1", 2121)) return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
        }

        public void Dispose()
        {
            this.process.Kill();
            // Waiting for exit means the process is gone when Dispose returns, before another
            // server is started on the same port.
            this.process.WaitForExit();
        }
    }
}
