using FlowVision.Helper;
using Newtonsoft.Json.Linq;
using System.Linq;
using Xunit;

namespace FlowVision.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// %23 is "#", so the colour stored is "#ff0000".
        /// </summary>
        internal static JObject Add(string name, string port, string modbusId, string productId = "2")
        {
            return Server.Call("Device/Add", $"name={name}&port={port}&rate=9600&modbus_id={modbusId}&product_id={productId}&color=%23ff0000&alarm_switch=0&alarm_upper_limit=100&alarm_lower_limit=0");
        }

        internal static Model.Device Find(string name)
        {
            return DbHelper.Db.Queryable<Model.Device>().Where(d => d.name == name).First();
        }

        [Fact]
        public void Products_and_their_units()
        {
            JObject list = Server.Call("Product/GetList");
            Assert.Equal(new[] { "FM-100", "FM-20" }, list["data"].Select(p => (string)p["name"]));
            JObject units = JObject.Parse((string)Server.Call("Product/GetDevUnitDict", "id=1")["data"]);
            Assert.Equal("L/h", (string)units["2"]);
            Assert.Equal(JTokenType.Null, Server.Call("Product/GetDevUnitDict", "id=2")["data"].Type);
        }

        [Fact]
        public void Add_edit_and_delete_keep_names_and_bus_addresses_unique()
        {
            // The port follows the clock's second, so it falls between COM40 and COM99.
            string name = Server.Unique("D"), other = Server.Unique("D"), port = "COM" + (40 + System.DateTime.Now.Second);
            Assert.Equal(200, (int)Add(name, port, "1")["code"]);
            // A duplicate name is refused on any port.
            Assert.Equal(1001, (int)Add(name, "COM39", "1")["code"]);
            // The same port and bus address are refused. The same port with another address (next
            // line) is accepted.
            Assert.Equal(1001, (int)Add(other, port, "1")["code"]);
            Assert.Equal(200, (int)Add(other, port, "2")["code"]);
            string id = Find(other).id.ToString();

            string edit = $"id={id}&port={port}&rate=19200&product_id=2&color=%230000ff&alarm_switch=0&alarm_upper_limit=0&alarm_lower_limit=0&unit=";
            // Moving other onto name's bus address 1 on the shared port is refused.
            Assert.Equal(1001, (int)Server.Call("Device/edit", edit + $"&name={other}&modbus_id=1")["code"]);
            Assert.Equal(1001, (int)Server.Call("Device/edit", edit + $"&name={name}&modbus_id=2")["code"]);
            Assert.Equal(200, (int)Server.Call("Device/edit", edit + $"&name={other}&modbus_id=3")["code"]);
            Assert.Equal(3, Find(other).modbus_id);
            Assert.Equal("#0000ff", Find(other).color);
            // The edit's rate 19200 also reached name, because every device on a port takes that
            // port's rate.
            Assert.Equal("19200", Find(name).rate);

            Assert.Equal(200, (int)Server.Call("Device/Del", "id=" + id)["code"]);
            Assert.Null(Find(other));
            Assert.NotNull(Find(name));
        }

        [Fact]
        public void SetPort_moves_the_devices_and_sets_the_rate_of_the_new_port()
        {
            string name = Server.Unique("P");
            Add(name, "COM37", "1");
            Server.Call("Device/SetPort", "rate=4800&port=COM37&newport=COM38");
            Model.Device device = Find(name);
            Assert.Equal("COM38", device.port);
            Assert.Equal("4800", device.rate);
        }

        [Fact]
        public void GetData_names_every_device_with_its_color()
        {
            string name = Server.Unique("G");
            Add(name, "COM36", "1");
            JObject data = Server.Call("Device/GetData");
            Assert.Contains(data["data"]["types"], t => (string)t["name"] == name && (string)t["color"] == "#ff0000");
            Assert.NotNull(data["data"]["seriesData"]["flow"]);
        }

        [Fact]
        public void An_action_that_throws_answers_500_and_a_missing_argument_is_empty()
        {
            // Without an id, the action gets "", and its int parse fails.
            JObject answer = Server.Call("Device/Del");
            Assert.Equal(500, (int)answer["code"]);
            Assert.Contains("format", (string)answer["msg"]);
        }
    }
}
