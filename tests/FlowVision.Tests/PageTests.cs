using FlowVision.Bll;
using FlowVision.Helper;
using FlowVision.Model;
using FlowVision.View;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace FlowVision.Tests
{
    public class PageTests
    {
        [Fact]
        public void The_page_is_served_at_the_root()
        {
            // An empty path serves index.html.
            string page = Server.Get("");
            Assert.Contains("<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">", page);
            Assert.Contains("Device/GetInfo", page);
        }

        [Fact]
        public void The_bridge_sets_the_title_and_the_window_state()
        {
            var form = new MainForm();
            // The bridge is given no form. It acts on the MainForm made just before it.
            var bridge = new WebBridge();
            bridge.SetUi("Flow");
            Assert.Equal("Flow", form.Text);
            bridge.Maximize();
            // Maximize is not a toggle: a second call leaves the window maximized. MaximizeSwitch
            // is the toggle.
            bridge.Maximize();
            Assert.Equal(FormWindowState.Maximized, form.WindowState);
            bridge.MaximizeSwitch();
            Assert.Equal(FormWindowState.Normal, form.WindowState);
            bridge.Minimize();
            Assert.Equal(FormWindowState.Minimized, form.WindowState);
            form.Dispose();
        }

        [Fact]
        public void History_export_builds_a_sheet_a_device()
        {
            string a = Server.Unique("X"), b = Server.Unique("X");
            DbHelper.Db.Insertable(new Model.HistoryData { name = a, flow_value = 1.5f, time = "2002-01-01 10:00:00" }).ExecuteCommand();
            DbHelper.Db.Insertable(new Model.HistoryData { name = b, flow_value = 2, time = "2002-01-01 10:00:30" }).ExecuteCommand();
            DbHelper.Db.Insertable(new Model.HistoryData { name = a, flow_value = 3, time = "2002-01-01 10:01:00" }).ExecuteCommand();
            DataTable rows = DbHelper.Db.Ado.GetDataTable("SELECT * FROM history_data WHERE name IN (@a, @b) ORDER BY id", new { a, b });

            var excel = new Controllers.Excel();
            var book = new HSSFWorkbook();
            foreach (DataTable table in excel.GetDataTableS(rows, "name"))
            {
                excel.ExportSheet(ref book, table);
            }
            // Three rows for two devices give one sheet per device, named after it.
            Assert.Equal(2, book.NumberOfSheets);
            ISheet sheet = book.GetSheet(a);
            // A header row plus a's two rows make the zero-based last row 2.
            Assert.Equal(2, sheet.LastRowNum);
            // Column 1 holds the time and column 3 the flow, both as text.
            Assert.Equal("2002-01-01 10:00:00", sheet.GetRow(1).GetCell(1).StringCellValue);
            Assert.Equal("1.5", sheet.GetRow(1).GetCell(3).StringCellValue);
            Assert.Equal("3", sheet.GetRow(2).GetCell(3).StringCellValue);
        }

        [Fact]
        public void Collected_points_become_a_row_a_time_and_a_column_a_device()
        {
            string name = Server.Unique("C");
            DeviceTests.Add(name, "COM34", "1");
            var points = new FixedLenQueueHelper<ChartData>(10);
            var time = new DateTime(2003, 1, 1, 10, 0, 0);
            points.Add(new ChartData { series = name, value = 12.345f, time = time });
            points.Add(new ChartData { series = name, value = null, time = time.AddSeconds(1) });

            var book = new HSSFWorkbook();
            new Controllers.Excel().CreateSheet(ref book, "Flow", points, "L/min");
            ISheet sheet = book.GetSheet("Flow");
            // Row 1 holds the device names. Points start at row 2, one row per time.
            int column = sheet.GetRow(1).Cells.First(c => c.StringCellValue == name).ColumnIndex;
            Assert.Equal("2003-01-01 10:00:00", sheet.GetRow(2).GetCell(0).StringCellValue);
            // 12.345 is rounded to two places and followed by the unit: "12.35L/min".
            Assert.Equal("12.35L/min", sheet.GetRow(2).GetCell(column).StringCellValue);
            // A null value prints this text instead of a number.
            Assert.Equal("[Model not supported]", sheet.GetRow(3).GetCell(column).StringCellValue);
        }

        [Fact]
        public void Collecting_starts_empty_and_stops_at_the_end_time()
        {
            // A leftover point, to show that starting clears the data.
            Controllers.Excel.FlowChartData.Add(new ChartData());
            // An empty end time starts collecting. Giving one stops it.
            Server.Get("Excel/setOutputTime", "output_startTime=1000&output_endTime=");
            Assert.True(Controllers.Excel.is_collecting);
            Assert.Empty(Controllers.Excel.FlowChartData.GetData());
            Server.Get("Excel/setOutputTime", "output_startTime=1000&output_endTime=1060");
            Assert.False(Controllers.Excel.is_collecting);
        }
    }
}
