/*
 * Walks one caller through the print library: upload a template from a product folder, print page
 * 1 of the templates, take the first printer from the list, then send a task printed with that
 * template.
 */
using System;
using MIVOVEX.DllDelphiCall;
using Newtonsoft.Json.Linq;

// Plays the calling product's part: its own folder holds SysPro.ini.
class Program
{
    static void Main()
    {
        string cfgpath = AppDomain.CurrentDomain.BaseDirectory;
        var hs = HSerives._HSerives;
        string tempid = null, pid = null;
        string pstyledb = "<Report><Page Width=\"100\" Height=\"60\"/></Report>";

        hs.StyUpLoad(pstyledb, "发货单模板", "发货单", cfgpath, id => tempid = id);
        Console.WriteLine("上传模板: " + tempid);

        hs.StyQueryList(BaseClass.producversion, BaseClass.productname, 1, 10, page => Console.WriteLine("模板列表第1页: " + page));

        hs.PrintListServices(list =>
        {
            Console.WriteLine("打印机: " + list);
            // An empty printer list makes this index throw, so no task is sent.
            pid = (string)JArray.Parse(list)[0]["pid"];
        });

        hs.SendPrintServices("发货单", pid, "{\"单号\":\"SO-0001\"}", pstyledb, "发货单模板", "SO-0001", cfgpath, taskid => Console.WriteLine("打印任务: " + taskid), false);
    }
}
