/*
 * Runs each library job end to end against the CloudPrintServer of the shared StandIns fixture.
 * Each test calls a job on the shared HSerives instance, keeps what its callback answers in a
 * local, and asserts on that JSON; several upload a template first and read it back through
 * Download.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MIVOVEX.DllDelphiCall.Tests
{
    [Collection("StandIns")]
    public class JobTests
    {
        readonly StandIns standIns;
        readonly HSerives hs = HSerives._HSerives;

        public JobTests(StandIns standIns)
        {
            this.standIns = standIns;
            // xUnit builds a new instance for each test, so every test restarts the client with
            // the password login, whatever login a RuleTests test left running.
            StandIns.StartClient(StandIns.PasswordLogin);
        }

        JObject Download(string tempid)
        {
            JObject template = null;
            // template stays null unless StyDownLoad calls back before it returns.
            hs.StyDownLoad(tempid, t => template = JObject.Parse(t));
            return template;
        }

        [Fact]
        public void PrintListServices_lists_the_users_printers()
        {
            string list = null;
            hs.PrintListServices(l => list = l);
            Assert.Equal(new[] { "P1001", "P1002" }, JArray.Parse(list).Select(p => (string)p["pid"]));
        }

        [Fact]
        public void SendPrintServices_answers_the_new_task_id()
        {
            string taskid = null;
            hs.SendPrintServices("发货单", "P1002", "{}", "<r/>", "发货单模板", "SO-1", standIns.ProductDir, id => taskid = id, false, 2);
            // The server numbers ids from 1001 upward, so the answered task id parses as an int.
            Assert.True(int.TryParse(taskid, out _));
        }

        [Fact]
        public void StyUpLoad_sends_the_product_from_SysPro_ini()
        {
            string tempid = null;
            hs.StyUpLoad("<r/>", "模板", "报表", standIns.ProductDir, id => tempid = id);
            var template = Download(tempid);
            // appname and appversion come from ProName and ProVersion in the SysPro.ini the
            // fixture writes to ProductDir.
            Assert.Equal("测试产品", (string)template["appname"]);
            Assert.Equal("2.0", (string)template["appversion"]);
        }

        [Fact]
        public void StyDownLoad_answers_the_uploaded_template()
        {
            string tempid = null;
            // With an empty product folder, the trailing name and version arguments are what the
            // server stores as appname and appversion.
            hs.StyUpLoad("<down/>", "下载模板", "报表", "", id => tempid = id, "其他产品", "9.9");
            var template = Download(tempid);
            Assert.Equal("<down/>", (string)template["pstyledb"]);
            Assert.Equal("下载模板", (string)template["pstylename"]);
            Assert.Equal("其他产品", (string)template["appname"]);
        }

        [Fact]
        public void StyDeleteLoad_removes_the_template()
        {
            string tempid = null;
            hs.StyUpLoad("<r/>", "删除模板", "报表", standIns.ProductDir, id => tempid = id);
            hs.StyDeleteLoad(tempid);
            // The server's 404 Msg for a missing id reaches the caller as a plain Exception with
            // that text.
            var ex = Assert.Throws<Exception>(() => Download(tempid));
            Assert.Equal("模板 " + tempid + " 不存在", ex.Message);
        }

        [Fact]
        public void StyQueryList_answers_one_page_of_the_products_templates()
        {
            string product = Guid.NewGuid().ToString("N");
            var ids = new List<string>();
            for (int i = 0; i < 3; i++)
                hs.StyUpLoad("<r/>", "模板" + i, "报表", "", id => ids.Add(id), product, "1.0");
            string page = null;
            // Page 2 of size 2 skips the first two of this product's three templates, which are
            // ordered by numeric tempid, and leaves the third; the fresh product name keeps other
            // tests' templates out.
            hs.StyQueryList("1.0", product, 2, 2, p => page = p);
            Assert.Equal(new[] { ids[2] }, JArray.Parse(page).Select(t => (string)t["tempid"]));
        }

        [Fact]
        public void StyFileConfig_answers_the_upload_settings()
        {
            MIVOVEX.CSFileYu.FileConfigeModel config = null;
            hs.StyFileConfig(c => config = c);
            // The settings point uploads at the server itself, through the EndPoint it answers.
            Assert.Equal("127.0.0.1:" + standIns.Port, config.EndPoint);
            Assert.False(string.IsNullOrEmpty(config.BucketName) || string.IsNullOrEmpty(config.AccessKeyId) || string.IsNullOrEmpty(config.AccessKeySecret));
        }

        [Fact]
        public void DownImageUrl_answers_the_images_as_recorded()
        {
            string answer = null;
            hs.DownImageUrl(new List<BicImage> { new BicImage { ImageNo = "IMG-1", ImagePath = "/pics/1.png" } }, a => answer = a);
            var image = JArray.Parse(answer).Single();
            Assert.Equal("IMG-1", (string)image["ImageNo"]);
            Assert.Equal("/pics/1.png", (string)image["ImagePath"]);
        }

        [Fact]
        public void UpLoadeFile_stores_the_image_under_the_key_of_its_url()
        {
            string image = Path.Combine(StandIns.NewFolder(), "logo.png");
            File.WriteAllBytes(image, new byte[] { 137, 80, 78, 71, 1, 2, 3 });
            var answer = JArray.Parse(hs.UpLoadeFile(new JArray(new JObject { ["ImageNo"] = "IMG-2", ["ImagePath"] = image }).ToString()));
            // The test expects the URL path, minus its leading slash, to be where the server
            // stored the bytes under Storage.
            string key = new Uri((string)answer[0]["ImagePath"]).AbsolutePath.TrimStart('/');
            Assert.EndsWith(".png", key);
            Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(Path.Combine(standIns.Storage, key)));
        }
    }
}
