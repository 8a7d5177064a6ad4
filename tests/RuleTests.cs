/*
 * Checks the library's refusals and request signing against the shared fixture. Unlike JobTests,
 * the constructor starts no client: each test stops it, logs out, or starts the password or WeChat
 * login it needs, so no result rests on what an earlier test left.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MIVOVEX.DllDelphiCall.Tests
{
    [Collection("StandIns")]
    public class RuleTests
    {
        readonly StandIns standIns;
        readonly HSerives hs = HSerives._HSerives;

        public RuleTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        static string Header(HttpClient client, string name)
        {
            // Single throws when the header is missing or repeated, so each check also requires
            // DefaltHeaders to set the header exactly once.
            return client.DefaultRequestHeaders.GetValues(name).Single();
        }

        [Fact]
        public void Jobs_refuse_when_the_client_is_not_running()
        {
            StandIns.StopClient();
            var ex = Assert.Throws<Exception>(() => hs.PrintListServices(l => { }));
            Assert.Equal("检测到云打印客户端未启动.", ex.Message);
        }

        [Fact]
        public void Jobs_refuse_when_nobody_is_logged_in()
        {
            StandIns.StartClient(StandIns.LoggedOut);
            var ex = Assert.Throws<Exception>(() => hs.PrintListServices(l => { }));
            Assert.Equal("检测到云打印未登录状态.", ex.Message);
        }

        [Fact]
        public void SendPrintServices_without_SysPro_ini_refuses_and_logs()
        {
            StandIns.StartClient(StandIns.PasswordLogin);
            string product = StandIns.NewFolder();
            var ex = Assert.Throws<Exception>(() => hs.SendPrintServices("r", "P1001", "{}", "<r/>", "s", "o", product, id => { }, false));
            Assert.Equal("无法检测产品配置文件,file-" + Path.Combine(product, "SysPro.ini"), ex.Message);
            // The library also writes YuLog.txt into the product folder, and that file's text must
            // begin with the refusal message.
            Assert.StartsWith(ex.Message, File.ReadAllText(Path.Combine(product, "YuLog.txt")));
        }

        [Fact]
        public void A_refusal_by_the_server_reaches_the_caller_as_its_Msg()
        {
            StandIns.StartClient(StandIns.PasswordLogin);
            var ex = Assert.Throws<Exception>(() => hs.SendPrintServices("r", "P2001", "{}", "<r/>", "s", "o", standIns.ProductDir, id => { }, false));
            // The server's 403 Msg comes back unchanged as the exception message.
            Assert.Equal("打印机 P2001 未授权给用户 demo@example.com", ex.Message);
        }

        [Fact]
        public void DefaltHeaders_signs_a_password_login()
        {
            StandIns.StartClient(StandIns.PasswordLogin);
            // A job runs first with the new login; the assertions then expect DefaltHeaders on a
            // fresh client to carry that login.
            hs.PrintListServices(l => { });
            var client = new HttpClient();
            client.DefaltHeaders();
            // The password signature is built from the user name, the password hashed with MD5
            // twice, and the Time and Random headers set by the same call.
            string expected = BaseClass.QuSig("demo@example.com", "secret123".GetMD5Hash().GetMD5Hash(), Header(client, "Time"), Header(client, "Random"));
            Assert.Equal(expected, Header(client, "Sig"));
            Assert.Equal("demo@example.com", Header(client, "UserName"));
        }

        [Fact]
        public void DefaltHeaders_stamps_Unix_time_in_any_time_zone()
        {
            string tz = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Shanghai");
            // Clearing the cache makes the local zone be reloaded under the new TZ; the stamp must
            // still be UTC Unix seconds.
            TimeZoneInfo.ClearCachedData();
            try
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The five-second upper bound covers the time between reading now and taking the
                // stamp.
                Assert.InRange(long.Parse(BaseClass.GetTimeStamp()), now, now + 5);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", tz);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void DefaltHeaders_signs_a_wechat_login()
        {
            StandIns.StartClient(StandIns.WechatLogin);
            string list = null;
            hs.PrintListServices(l => list = l);
            Assert.Equal(new[] { "P1001" }, JArray.Parse(list).Select(p => (string)p["pid"]));
            var client = new HttpClient();
            client.DefaltHeaders();
            // The WeChat signature uses the open id, Time and Random with no password, and
            // UserName goes out empty beside OpenId.
            Assert.Equal(BaseClass.QuSig("wx-openid-demo", Header(client, "Time"), Header(client, "Random")), Header(client, "Sig"));
            Assert.Equal("", Header(client, "UserName"));
            Assert.Equal("wx-openid-demo", Header(client, "OpenId"));
        }

        [Theory]
        [InlineData("", "图片路径不存在!")]
        [InlineData("/no/such/image.png", "文件 /no/such/image.png 不存在，上传失败")]
        public void UpLoadeFile_refuses_an_image_without_a_file(string path, string message)
        {
            StandIns.StartClient(StandIns.PasswordLogin);
            var images = new JArray(new JObject { ["ImageNo"] = "IMG-3", ["ImagePath"] = path }).ToString();
            // The refusal arrives wrapped in an AggregateException, so the message is read from
            // its inner exception; an empty path and a missing file give different messages.
            var ex = Assert.Throws<AggregateException>(() => hs.UpLoadeFile(images));
            Assert.Equal(message, ex.InnerException.Message);
        }
    }
}
