using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using MIVOVEX.Stubs;
using Xunit;

namespace MIVOVEX.DllDelphiCall.Tests
{
    /// <summary>
    /// Starts the server stand-in once and the client stand-in with the login each test needs.
    /// One client runs at a time and BaseClass keeps the login in static fields: one collection, run in turn.
    /// </summary>
    public class StandIns : IDisposable
    {
        public const string PasswordLogin = "[SysSet]\nIsWechatLogin=0\nUserName=demo@example.com\nUserPwd=E6wT3g/DHE+GzDaT2r8APA==\n";
        public const string WechatLogin = "[SysSet]\nIsWechatLogin=1\nUserName=\nUserPwd=\nWxOpenId=wx-openid-demo\n";
        // nobody logged in: no user name, the empty password encrypted
        public const string LoggedOut = "[SysSet]\nIsWechatLogin=0\nUserName=\nUserPwd=ISFs1jiszyE=\nWxOpenId=\n";
        static readonly string ClientDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client");

        public string Storage { get; } = NewFolder();
        public string ProductDir { get; } = NewFolder();
        public int Port { get; }

        public StandIns()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            CloudPrintServer.Start(Port, Storage);
            Environment.SetEnvironmentVariable("MIVOVEX_CLOUDPRINT_URL", "http://127.0.0.1:" + Port + "/v2.3/");
            File.WriteAllText(Path.Combine(ProductDir, "SysPro.ini"), "[SysPro]\nProName=测试产品\nProVersion=2.0\n");
        }

        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        public static void StartClient(string sysSet)
        {
            StopClient();
            File.WriteAllText(Path.Combine(ClientDir, "SysSet.ini"), sysSet);
            Process.Start(Path.Combine(ClientDir, "MIVOVEX.Client"));
        }

        public static void StopClient()
        {
            foreach (var client in Process.GetProcessesByName("MIVOVEX.Client"))
            {
                client.Kill();
                client.WaitForExit();
            }
        }

        public void Dispose()
        {
            StopClient();
        }
    }

    [CollectionDefinition("StandIns")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }
}
