using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FlowVision.Tests
{
    public class HostTests
    {
        [Fact]
        public void Terminal_returns_the_output_or_500_when_the_command_fails()
        {
            Assert.Contains(DateTime.Now.Year.ToString(), (string)Server.Call("Sys/Terminal", "cmd=Get-Date")["msg"]);
            // %2B is "+", so the command is 1+2. Output lines are joined with "<br>".
            Assert.StartsWith("3<br>", (string)Server.Call("Sys/Terminal", "cmd=1%2B2")["msg"]);
            JObject failed = Server.Call("Sys/Terminal", "cmd=Get-Nothing");
            Assert.Equal(500, (int)failed["code"]);
            Assert.Contains("Get-Nothing", (string)failed["msg"]);
        }

        [Fact]
        public void DeviceMgr_opens_the_device_manager_console()
        {
            string log = Path.Combine(Path.GetTempPath(), "mmc.log");
            // Deleted first, so a log left by an earlier run cannot pass the wait.
            File.Delete(log);
            Assert.Equal(200, (int)Server.Call("Device/deviceMgr")["code"]);
            Meters.Wait(() => File.Exists(log) && File.ReadAllText(log).Contains("devmgmt.msc"));
        }

        [Fact]
        public void Ports_are_listed_named_and_disabled()
        {
            var meter = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Server.Stubs, "meter.py")}\" COM32 1") { UseShellExecute = false });
            Meters.Wait(() => File.Exists("COM32"));
            Assert.Contains(Server.Call("Sys/GetPortList")["data"], p => (string)p["PortName"] == "COM32" && (string)p["Caption"] == "Serial port (COM32)");
            // %5C is "\", so the deviceId is PTY\COM32.
            Assert.Equal("COM32", Server.Get("Sys/GetPortName?deviceId=PTY%5CCOM32"));

            Assert.Equal(200, (int)Server.Call("Sys/uninstallDevice", "comPort=COM32")["code"]);
            // The meter process must end once its port is disabled.
            Assert.True(meter.WaitForExit(5000));
            Assert.False(File.Exists("COM32"));
            // The port is gone now, so a second uninstall answers 404.
            Assert.Equal(404, (int)Server.Call("Sys/uninstallDevice", "comPort=COM32")["code"]);
        }
    }
}
