using FlowVision.Bll;
using FlowVision.Helper;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace FlowVision.Tests
{
    /// <summary>
    /// A meter stand-in on COM31 (bus addresses 1 to 4) and the program's poller, started once.
    /// </summary>
    public class Meters : IDisposable
    {
        public const string Port = "COM31";
        private Process meter;

        /// <summary>
        /// Built once for all MeterTests. The meter's link exists before polling starts.
        /// </summary>
        public Meters()
        {
            Start();
            Bll.Monitor.Start();
            HistoryData.CollectLoop();
        }

        public void Start()
        {
            meter = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Server.Stubs, "meter.py")}\" {Port} 1 2 3 4") { UseShellExecute = false });
            // Returns only once the COM31 link exists, or fails after 10 seconds.
            Wait(() => File.Exists(Port));
        }

        public void Stop()
        {
            meter.Kill();
            meter.WaitForExit();
        }

        public void Dispose()
        {
            Stop();
        }

        public static JObject Device(string name)
        {
            // Null when no device has that name.
            return (JObject)Server.Call("Device/GetInfo")["data"]["DeviceList"].FirstOrDefault(d => (string)d["name"] == name);
        }

        /// <summary>
        /// Checks every 100 ms and fails the test once the given number of seconds has passed.
        /// </summary>
        public static void Wait(Func<bool> done, int seconds = 10)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
                Thread.Sleep(100);
            }
        }
    }

    public class MeterTests : IClassFixture<Meters>
    {
        private readonly Meters meters;

        public MeterTests(Meters meters)
        {
            this.meters = meters;
        }

        private static string AddOnline(string modbusId, string productId = "1")
        {
            string name = Server.Unique("M");
            DeviceTests.Add(name, Meters.Port, modbusId, productId);
            Meters.Wait(() => (int?)Meters.Device(name)?["is_online"] == 1);
            return name;
        }

        [Fact]
        public void Polling_reads_the_meter_and_follows_it_going_away_and_back()
        {
            string odd = Server.Unique("M");
            // A device on a port that does not exist is present while the other comes online, and
            // is deleted afterwards.
            DeviceTests.Add(odd, "COMX", "1");
            string name = AddOnline("1");
            Server.Call("Device/Del", "id=" + DeviceTests.Find(odd).id);
            JObject device = Meters.Device(name);
            Assert.InRange((float)device["flow_value"], 10, 30);
            Assert.InRange((float)device["temperature_value"], 19, 25);
            Assert.Equal("L/Min", (string)device["unit"]);
            Assert.Contains(Server.Call("Device/GetInfo")["data"]["SerialPortList"], p => (string)p["port"] == Meters.Port && (bool)p["isOnline"]);
            Assert.Contains(Server.Call("Device/GetData")["data"]["seriesData"]["flow"], p => (string)p["series"] == name);

            meters.Stop();
            Meters.Wait(() => (int)Meters.Device(name)["is_online"] == 0);
            meters.Start();
            Meters.Wait(() => (int)Meters.Device(name)["is_online"] == 1);
            // Coming back is logged as "Port:<name> Connected".
            Assert.Contains(Server.Call("Log/Query")["data"], l => (string)l["content"] == "Port:" + name + " Connected");
        }

        [Fact]
        public void Edit_writes_the_alarm_and_unit_to_the_meter()
        {
            string name = AddOnline("2");
            string id = DeviceTests.Find(name).id.ToString();
            Server.Call("Device/edit", $"id={id}&name={name}&port={Meters.Port}&rate=9600&modbus_id=2&product_id=1&color=%23ff0000&alarm_switch=1&alarm_upper_limit=1.5&alarm_lower_limit=0&unit=L/h");
            // An upper limit of 1.5 is below the flow of 10 to 30, so the upper flag becomes 1.
            Meters.Wait(() => (string)Meters.Device(name)["unit"] == "L/h" && (int)Meters.Device(name)["alarm_upper_flag"] == 1);
            Assert.Equal(1.5f, (float)Meters.Device(name)["alarm_upper_limit"]);
            Assert.Contains(Server.Call("Log/Query")["data"], l => ((string)l["content"]).Contains("[" + name + "]"));
            // Limits and unit are put back for the later tests.
            Server.Call("Device/edit", $"id={id}&name={name}&port={Meters.Port}&rate=9600&modbus_id=2&product_id=1&color=%23ff0000&alarm_switch=0&alarm_upper_limit=100&alarm_lower_limit=0&unit=L/Min");

            string silent = Server.Unique("M");
            DeviceTests.Add(silent, Meters.Port, "8", "1");
            id = DeviceTests.Find(silent).id.ToString();
            Assert.Equal(501, (int)Server.Call("Device/edit", $"id={id}&name={silent}&port={Meters.Port}&rate=9600&modbus_id=8&product_id=1&color=%23ff0000&alarm_switch=1&alarm_upper_limit=1.5&alarm_lower_limit=0&unit=L/h")["code"]);
            Server.Call("Device/Del", "id=" + id);
        }

        [Fact]
        public void ResetTotalFlow_zeroes_the_meter_or_says_why_not()
        {
            string name = AddOnline("3");
            Meters.Wait(() => (float)Meters.Device(name)["total_flow_value"] > 0.5);
            Assert.Equal(200, (int)Server.Call("Device/ResetTotalFlow", "id=" + DeviceTests.Find(name).id)["code"]);
            Meters.Wait(() => (float)Meters.Device(name)["total_flow_value"] < 0.5);

            string small = AddOnline("4", "2");
            // Product 2 cannot reset its total and answers 301.
            Assert.Equal(301, (int)Server.Call("Device/ResetTotalFlow", "id=" + DeviceTests.Find(small).id)["code"]);

            string silent = Server.Unique("M");
            // Address 9 never answers, which gives a 500 with a fixed message.
            DeviceTests.Add(silent, Meters.Port, "9", "1");
            JObject answer = Server.Call("Device/ResetTotalFlow", "id=" + DeviceTests.Find(silent).id);
            Assert.Equal(500, (int)answer["code"]);
            Assert.Equal("The device is unresponsive", (string)answer["msg"]);
        }

        [Fact]
        public void History_holds_a_row_per_device_every_30_seconds()
        {
            string name = Server.Unique("M");
            DeviceTests.Add(name, "COM35", "1");
            // Rows come every 30 seconds, so the wait is 35. COM35 has no meter, so a row is
            // written even for a device that is offline.
            Meters.Wait(() => DbHelper.Db.Queryable<Model.HistoryData>().Where(h => h.name == name).First() != null, 35);
        }

        [Fact]
        public void Register_types()
        {
            byte[] data = { 0xFF, 0x38, 0x00, 0x01, 0x00, 0x02 };
            // 0xFF38 read as signed 16 bits is 65336 − 65536 = −200.
            Assert.Equal(-200, ModbusValueHelper.Read(data, 0, "Signed"));
            // The offset counts 2-byte registers, high word first: bytes 00 01 00 02 give 1 ×
            // 65536 + 2 = 65538.
            Assert.Equal(65538, ModbusValueHelper.Read(data, 1, "Long"));
            Assert.Throws<ArgumentException>(() => ModbusValueHelper.Read(data, 0, "Float"));
        }
    }
}
