using FlowVision.Helper;
using Newtonsoft.Json.Linq;
using System.Linq;
using Xunit;

namespace FlowVision.Tests
{
    public class SysTests
    {
        [Fact]
        public void Chart_length_is_stored()
        {
            // The setting is stored, so it is put back at the end.
            string before = (string)Server.Call("Sys/getPointNum")["data"];
            Server.Call("Sys/setPointNum", "num=250");
            Assert.Equal("250", (string)Server.Call("Sys/getPointNum")["data"]);
            Server.Call("Sys/setPointNum", "num=" + before);
        }

        [Fact]
        public void DelData_deletes_the_history_before_the_date()
        {
            string name = Server.Unique("H");
            foreach (string time in new[] { "2001-01-01 10:00:00", "2001-01-03 10:00:00" })
            {
                DbHelper.Db.Insertable(new Model.HistoryData { name = name, flow_value = 1, time = time }).ExecuteCommand();
            }
            // Only rows before the date go: the 01-01 row is deleted, the 01-03 row stays.
            Server.Call("Sys/delData", "date=2001-01-02");
            var left = DbHelper.Db.Queryable<Model.HistoryData>().Where(h => h.name == name).ToList();
            Assert.Equal(new[] { "2001-01-03 10:00:00" }, left.Select(h => h.time));
        }

        [Fact]
        public void GetMessage_pops_the_queue_and_answers_201_when_empty()
        {
            // Drains the queue until the first 201, so the message added next is the one popped.
            while ((int)Server.Call("Sys/GetMessage")["code"] == 200)
            {
            }
            Controllers.Sys.MessagesQueue.Enqueue(new Model.Message { content = "m1", title = "t", type = "error", time = 0 });
            JObject message = Server.Call("Sys/GetMessage");
            Assert.Equal("m1", (string)message["data"]["content"]);
            Assert.Equal(201, (int)Server.Call("Sys/GetMessage")["code"]);
        }

        [Fact]
        public void Log_lists_the_newest_first()
        {
            Bll.Log.Add("first");
            Bll.Log.Add("second");
            JArray logs = (JArray)Server.Call("Log/Query")["data"];
            Assert.Equal("second", (string)logs[0]["content"]);
            Assert.Equal("first", (string)logs[1]["content"]);
        }

        [Fact]
        public void SetLang_answers_in_the_chosen_language()
        {
            new Bll.WebBridge().SetLangDict("{\"lang\":\"zh\",\"dict\":{\"Execution successful\":{\"en\":\"Execution successful\",\"zh\":\"执行成功\"}}}");
            Assert.Equal("执行成功", (string)Server.Call("Sys/SetLang")["msg"]);
            // An empty lang falls back to "en".
            new Bll.WebBridge().SetLangDict("{\"lang\":\"\",\"dict\":{}}");
            Assert.Equal("en", Bll.WebBridge.lang);
            Assert.Equal("Execution successful", (string)Server.Call("Sys/SetLang")["msg"]);
        }
    }
}
