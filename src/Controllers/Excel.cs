using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using FlowVision.Model;
using FlowVision.Helper;
using FlowVision.View;
using Action = System.Action;
using BorderStyle = NPOI.SS.UserModel.BorderStyle;
using HorizontalAlignment = NPOI.SS.UserModel.HorizontalAlignment;
using System.Data;
using FlowVision.Bll;
using NPOI.SS.Util;

namespace FlowVision.Controllers
{
    internal class Excel
    {
        public static FixedLenQueueHelper<ChartData> FlowChartData = new FixedLenQueueHelper<ChartData>(99999999);
        public static FixedLenQueueHelper<ChartData> TotalFlowChartData = new FixedLenQueueHelper<ChartData>(99999999);
        public static FixedLenQueueHelper<ChartData> TemperatureChartData = new FixedLenQueueHelper<ChartData>(99999999);

        /// <summary>
        /// 是否正在采集
        /// </summary>
        public static bool is_collecting = false;
        public void setOutputTime(string output_startTime, string output_endTime)
        {
            long tsStartTime = Convert.ToInt64(output_startTime);
            long tsEndTime = 0;
            if (output_endTime != "")
            {
                tsEndTime = Convert.ToInt64(output_endTime);
            }

            long currentTimeStamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (tsEndTime > tsStartTime)
            {
                Console.WriteLine(currentTimeStamp);
                is_collecting = false;
            }
            else
            {
                // 清空
                FlowChartData.Clear();
                is_collecting = true;

                TotalFlowChartData.Clear();
                TemperatureChartData.Clear();
            }

        }
        public void ExportExcel(string startTime, string endTime)
        {
            MainForm.frm.Invoke(new Action(() =>
                {
                    var sfd = new SaveFileDialog();
                    string SaveDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    sfd.InitialDirectory = SaveDirectory; //保存文件的默认路径
                    sfd.FileName = Bll.Language.Translate("Chart Data")+"_"+DateTime.Now.ToString("yyyyMMddHHmmss") + ".xls";
                    sfd.Filter = ("Excel Files (*.xls)|*.xls");
                    if (sfd.ShowDialog() == DialogResult.OK)
                    {
                        string savePath = sfd.FileName;
                        HSSFWorkbook book = new HSSFWorkbook();

                        //导出所有数据
                        DataTable dt = DbHelper.Db.Ado.GetDataTable("SELECT * from history_data  WHERE datetime(time) >= datetime(@startTime)  and datetime(time) <= datetime(@endTime) ORDER BY id asc", new { startTime = startTime, endTime = endTime });

                        if (dt.Rows.Count == 0)
                        {
                            MainForm.frm.Invoke(new Action(() =>
                            { MessageBox.Show(Bll.Language.Translate("There is no data")); }));
                            return;
                        }

                        DataTable[] dataTables = GetDataTableS(dt, "name");

                        foreach (DataTable table in dataTables)
                        {
                            ExportSheet(ref book, table);
                        }


                        using FileStream fs = new FileStream(savePath, FileMode.Create, FileAccess.Write);
                        book.Write(fs);
                        fs.Close();
                        if (MessageBox.Show(Bll.Language.Translate("Successfully exported to") + " " + savePath + ",\r\n" + Bll.Language.Translate("Do you want to open the file now?"), Bll.Language.Translate("Successfully saved"), MessageBoxButtons.YesNo) == DialogResult.Yes)
                        {
                            Process.Start(savePath);
                        }

                    }
                }));
            return;
        }



        /// <summary>
        /// 分组拆分表
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        public DataTable[] GetDataTableS(DataTable dt, string field)
        {
            List<string> names = dt.AsEnumerable().Select(row => row.Field<string>("name")).Distinct().ToList();
            DataTable[] result = new DataTable[names.Count];
            for (int i = 0; i < names.Count; i++)
            {
                string name = names[i];
                DataTable childtable = dt.Clone();

                dt.DefaultView.RowFilter = "name = '" + (name ?? "").Replace("'", "''") + "'";
                foreach (DataRowView drv in dt.DefaultView)
                {
                    childtable.ImportRow(drv.Row);

                }
                dt.DefaultView.RowFilter = string.Empty;
                result[i] = childtable;
            }
            return result;
        }


        public void ExportSheet(ref HSSFWorkbook book, DataTable dt)
        {
            ISheet sheet = book.CreateSheet(dt.Rows[0]["name"].ToString());

            sheet.PrintSetup.PaperSize = (short)PaperSize.A4;
            sheet.PrintSetup.FitWidth = (short)1;
            sheet.PrintSetup.FitHeight = (short)0;


            //定义数据字体
            IFont dataFont = book.CreateFont();
            dataFont.FontName = "微软雅黑";
            dataFont.Color = NPOI.HSSF.Util.HSSFColor.Black.Index;
            dataFont.FontHeightInPoints = 11;
            dataFont.Boldweight = (short)FontBoldWeight.Normal;

            //设置头部文字样式
            IFont headTextFont = book.CreateFont();
            headTextFont.FontName = "微软雅黑";
            headTextFont.Color = NPOI.HSSF.Util.HSSFColor.White.Index;
            headTextFont.FontHeightInPoints = 11;
            headTextFont.Boldweight = (short)FontBoldWeight.Bold;

            //设置标题样式
            ICellStyle columnStyle = book.CreateCellStyle();
            columnStyle.FillForegroundColor = NPOI.HSSF.Util.HSSFColor.LightBlue.Index;
            columnStyle.BorderBottom = BorderStyle.Thin;
            columnStyle.BorderLeft = BorderStyle.Thin;
            columnStyle.BorderRight = BorderStyle.Thin;
            columnStyle.BorderTop = BorderStyle.Thin;
            columnStyle.FillPattern = FillPattern.SolidForeground;
            columnStyle.Alignment = HorizontalAlignment.Center;
            columnStyle.SetFont(headTextFont);

            //设置正常状态样式
            ICellStyle normalStyle = book.CreateCellStyle();
            normalStyle.FillForegroundColor = NPOI.HSSF.Util.HSSFColor.DarkBlue.Index;
            normalStyle.BorderBottom = BorderStyle.Thin;
            normalStyle.BorderLeft = BorderStyle.Thin;
            normalStyle.BorderRight = BorderStyle.Thin;
            normalStyle.BorderTop = BorderStyle.Thin;
            normalStyle.FillPattern = FillPattern.SolidForeground;
            normalStyle.Alignment = HorizontalAlignment.Center;
            normalStyle.SetFont(headTextFont);


            //设置错误状态样式
            ICellStyle errorStyle = book.CreateCellStyle();
            errorStyle.FillForegroundColor = NPOI.HSSF.Util.HSSFColor.Green.Index;
            errorStyle.BorderBottom = BorderStyle.Thin;
            errorStyle.BorderLeft = BorderStyle.Thin;
            errorStyle.BorderRight = BorderStyle.Thin;
            errorStyle.BorderTop = BorderStyle.Thin;
            errorStyle.FillPattern = FillPattern.SolidForeground;
            errorStyle.Alignment = HorizontalAlignment.Center;
            errorStyle.SetFont(headTextFont);


            //设置离线状态样式
            ICellStyle offlineStyle = book.CreateCellStyle();
            offlineStyle.FillForegroundColor = NPOI.HSSF.Util.HSSFColor.Red.Index;
            offlineStyle.BorderBottom = BorderStyle.Thin;
            offlineStyle.BorderLeft = BorderStyle.Thin;
            offlineStyle.BorderRight = BorderStyle.Thin;
            offlineStyle.BorderTop = BorderStyle.Thin;
            offlineStyle.FillPattern = FillPattern.SolidForeground;
            offlineStyle.Alignment = HorizontalAlignment.Center;
            offlineStyle.SetFont(headTextFont);


            //设置正常单元格样式
            ICellStyle rowStyle = book.CreateCellStyle();
            rowStyle.FillForegroundColor = NPOI.HSSF.Util.HSSFColor.White.Index;
            rowStyle.BorderBottom = BorderStyle.Thin;
            rowStyle.BorderLeft = BorderStyle.Thin;
            rowStyle.BorderRight = BorderStyle.Thin;
            rowStyle.BorderTop = BorderStyle.Thin;
            rowStyle.FillPattern = FillPattern.SolidForeground;
            rowStyle.Alignment = HorizontalAlignment.Center;
            rowStyle.SetFont(dataFont);

            int rowIndex = 0;
            int colIndex = 0;
            IRow dataRow = null;
            ICell newCell = null;

            //表头
            dataRow = sheet.CreateRow(rowIndex);

            newCell = dataRow.CreateCell(colIndex);
            newCell.CellStyle = columnStyle;
            newCell.SetCellValue(Language.Translate("Device Name") ?? "");

            newCell = dataRow.CreateCell(++colIndex);
            newCell.CellStyle = columnStyle;
            newCell.SetCellValue(Language.Translate("Time") ?? "");

            newCell = dataRow.CreateCell(++colIndex);
            newCell.CellStyle = columnStyle;
            newCell.SetCellValue(Language.Translate("Total Flow") ?? "");

            newCell = dataRow.CreateCell(++colIndex);
            newCell.CellStyle = columnStyle;
            newCell.SetCellValue(Language.Translate("Now Flow") ?? "");
            newCell = dataRow.CreateCell(++colIndex);
            newCell.CellStyle = columnStyle;
            newCell.SetCellValue(Language.Translate("Temperature") ?? "");
            //行

            if (dt.Rows.Count == 0)
            {
                MainForm.frm.Invoke(new Action(() =>
                { MessageBox.Show(Bll.Language.Translate("There is no data")); }));
                return;
            }


            for (int i = 0; i < dt.Rows.Count; i++)
            {
                colIndex = 0;
                rowIndex++;
                dataRow = sheet.CreateRow(rowIndex);

                //第一列 设备名称
                newCell = dataRow.CreateCell(colIndex++);
                newCell.CellStyle = rowStyle;
                newCell.SetCellValue(string.Format("{0}", dt.Rows[i]["name"]));


                newCell = dataRow.CreateCell(colIndex++);
                newCell.CellStyle = rowStyle;
                newCell.SetCellValue(string.Format("{0}", dt.Rows[i]["time"]));

                //第三列 总流量
                newCell = dataRow.CreateCell(colIndex++);
                newCell.CellStyle = rowStyle;

                newCell.SetCellValue(string.Format("{0}", dt.Rows[i]["total_flow_value"]));


                //第四列 瞬时流量
                newCell = dataRow.CreateCell(colIndex++);
                newCell.CellStyle = rowStyle;
                newCell.SetCellValue(string.Format("{0}", dt.Rows[i]["flow_value"]));


                //第五列 温度
                newCell = dataRow.CreateCell(colIndex++);
                newCell.CellStyle = rowStyle;

                newCell.SetCellValue(string.Format("{0}", dt.Rows[i]["temperature_value"]));



            }

            sheet.SetColumnWidth(0, 24 * 256);
            sheet.SetColumnWidth(1, 24 * 256);
            sheet.SetColumnWidth(2, 24 * 256);
            sheet.SetColumnWidth(3, 24 * 256);
            sheet.SetColumnWidth(4, 24 * 256);

        }

        /// <summary>
        /// 采集导出
        /// </summary>
        public void ExportCollect()
        {
            Task.Run(new Action(() => {
                MainForm.frm.Invoke(new Action(() =>
                {
                    var sfd = new SaveFileDialog();
                    string SaveDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    sfd.InitialDirectory = SaveDirectory; //保存文件的默认路径
                    sfd.FileName = Bll.Language.Translate("Chart Data") +"_"+ DateTime.Now.ToString("yyyyMMddHHmmss") + ".xls";
                    sfd.Filter = ("Excel Files (*.xls)|*.xls");

                    if (sfd.ShowDialog() == DialogResult.OK)
                    {
                        string savePath = sfd.FileName;
                        HSSFWorkbook book = new HSSFWorkbook();

                        //温度
                        this.CreateSheet(ref book, Language.Translate("Temperature Data") ?? "", Excel.TemperatureChartData, "°C");

                        //流量
                        this.CreateSheet(ref book, Language.Translate("Now Flow Data") ?? "", Excel.FlowChartData, "L/min");

                        //累计流量
                        this.CreateSheet(ref book, Language.Translate("Total Flow Data") ?? "", Excel.TotalFlowChartData, "L");

                        using FileStream fs = new FileStream(savePath, FileMode.Create, FileAccess.Write);
                        book.Write(fs);
                        fs.Close();
                        if (MessageBox.Show(Bll.Language.Translate("Successfully exported to") + " " + savePath + ",\r\n" + Bll.Language.Translate("Do you want to open the file now?"), Bll.Language.Translate("Successfully saved"), MessageBoxButtons.YesNo) == DialogResult.Yes)
                        {
                            Process.Start(savePath);
                        }

                    }
                }));
            }));
            return;
        }

        /// <summary>
        /// 创建表格
        /// </summary>
        /// <param name="book"></param>
        /// <param name="sheetName"></param>
        public void CreateSheet(ref HSSFWorkbook book, string sheetName, FixedLenQueueHelper<ChartData> chartDataQueue, string unitText)
        {
            string rowTime = "";
            ISheet sheet = book.CreateSheet(sheetName);

            sheet.PrintSetup.PaperSize = (short)PaperSize.A4;
            sheet.PrintSetup.FitWidth = (short)1;
            sheet.PrintSetup.FitHeight = (short)0;

            //设置表格样式
            ICellStyle backgroundStyle = book.CreateCellStyle();

            backgroundStyle.BorderBottom = BorderStyle.Thin;
            backgroundStyle.BorderLeft = BorderStyle.Thin;
            backgroundStyle.BorderRight = BorderStyle.Thin;
            backgroundStyle.BorderTop = BorderStyle.Thin;
            backgroundStyle.FillForegroundColor = NPOI.HSSF.Util.HSSFColor.RoyalBlue.Index;
            backgroundStyle.FillPattern = FillPattern.SolidForeground;
            backgroundStyle.Alignment = HorizontalAlignment.Center;
            IFont backgroundFont = book.CreateFont();
            backgroundFont.FontName = "微软雅黑";
            backgroundFont.Color = NPOI.HSSF.Util.HSSFColor.White.Index;
            backgroundFont.FontHeightInPoints = 12;
            backgroundFont.Boldweight = (short)NPOI.SS.UserModel.FontBoldWeight.Bold;
            backgroundStyle.SetFont(backgroundFont);

            //设置表头样式
            ICellStyle headStyle = book.CreateCellStyle();
            headStyle.BorderBottom = BorderStyle.Thin;
            headStyle.BorderLeft = BorderStyle.Thin;
            headStyle.BorderRight = BorderStyle.Thin;
            headStyle.BorderTop = BorderStyle.Thin;
            headStyle.FillPattern = FillPattern.SolidForeground;
            headStyle.Alignment = HorizontalAlignment.Center;
            IFont font = book.CreateFont();
            font.FontName = "微软雅黑";
            font.Color = NPOI.HSSF.Util.HSSFColor.Black.Index;
            font.FontHeightInPoints = 20;
            font.Boldweight = (short)NPOI.SS.UserModel.FontBoldWeight.Bold;
            headStyle.SetFont(font);

            ICellStyle commStyle = book.CreateCellStyle();
            commStyle.BorderBottom = BorderStyle.Thin;
            commStyle.BorderLeft = BorderStyle.Thin;
            commStyle.BorderRight = BorderStyle.Thin;
            commStyle.BorderTop = BorderStyle.Thin;
            commStyle.FillPattern = FillPattern.SolidForeground;
            commStyle.Alignment = HorizontalAlignment.Center;
            IFont commFont = book.CreateFont();
            commFont.FontName = "微软雅黑";
            commFont.Color = NPOI.HSSF.Util.HSSFColor.Black.Index;
            commFont.FontHeightInPoints = 12;
            commFont.Boldweight = (short)NPOI.SS.UserModel.FontBoldWeight.Normal;
            commStyle.SetFont(commFont);

            ICellStyle offlineStyle = book.CreateCellStyle();
            offlineStyle.BorderBottom = BorderStyle.Thin;
            offlineStyle.BorderLeft = BorderStyle.Thin;
            offlineStyle.BorderRight = BorderStyle.Thin;
            offlineStyle.BorderTop = BorderStyle.Thin;
            offlineStyle.FillPattern = FillPattern.SolidForeground;
            offlineStyle.Alignment = HorizontalAlignment.Center;
            IFont offlineFont = book.CreateFont();
            offlineFont.FontName = "微软雅黑";
            offlineFont.Color = NPOI.HSSF.Util.HSSFColor.Black.Index;
            offlineFont.FontHeightInPoints = 12;
            offlineFont.Boldweight = (short)NPOI.SS.UserModel.FontBoldWeight.Bold;
            offlineStyle.SetFont(offlineFont);

            ICellStyle dataErrorStyle = book.CreateCellStyle();
            dataErrorStyle.BorderBottom = BorderStyle.Thin;
            dataErrorStyle.BorderLeft = BorderStyle.Thin;
            dataErrorStyle.BorderRight = BorderStyle.Thin;
            dataErrorStyle.BorderTop = BorderStyle.Thin;
            dataErrorStyle.FillPattern = FillPattern.SolidForeground;
            dataErrorStyle.Alignment = HorizontalAlignment.Center;
            IFont dataErrorFont = book.CreateFont();
            dataErrorFont.FontName = "微软雅黑";
            dataErrorFont.Color = NPOI.HSSF.Util.HSSFColor.Red.Index;
            dataErrorFont.FontHeightInPoints = 12;
            dataErrorFont.Boldweight = (short)NPOI.SS.UserModel.FontBoldWeight.None;
            dataErrorStyle.SetFont(dataErrorFont);




            int rowIndex = 0;
            int len = 0;

            int width = 4608;

            // 获取设备
            List<Model.Device> devices = DbHelper.Db.Queryable<Model.Device>().ToList();

            var row0 = sheet.CreateRow(0);
            rowIndex++;
            row0.CreateCell(0);
            sheet.GetRow(0).GetCell(0).SetCellValue(sheetName);
            sheet.GetRow(0).GetCell(0).CellStyle = headStyle;
            sheet.AddMergedRegion(new CellRangeAddress(0, 0, 0, devices.Count()));

            //表头
            var row = sheet.CreateRow(rowIndex);
            rowIndex++;
            var newcell = row.CreateCell(0);
            newcell.SetCellValue("");
            newcell.CellStyle = backgroundStyle;

            sheet.SetColumnWidth(0, width * 2);

            foreach (Model.Device dev in devices)
            {
                newcell = row.CreateCell(len + 1);
                newcell.CellStyle = backgroundStyle;
                newcell.SetCellValue(dev.name);
                sheet.SetColumnWidth(len + 1, width);
                len++;
            }

            List<ChartData> chartData = chartDataQueue.GetData().ToList();
            rowTime = "";
            IRow dataRow = null;

            foreach (var item in chartData)
            {
                if (item.time.ToString() != rowTime)
                {

                    rowTime = item.time.ToString();


                    dataRow = sheet.CreateRow(rowIndex);

                    //第一列 时间
                    var time = dataRow.CreateCell(0);
                    time.CellStyle = offlineStyle;
                    time.SetCellValue(item.time.ToString("yyyy-MM-dd HH:mm:ss"));

                    // 全部设置离线
                    for (int i = 0; i < devices.Count; i++)
                    {
                        dataRow.CreateCell(i + 1).SetCellValue("[" + Bll.Language.Translate("offline") + "]");
                        sheet.GetRow(rowIndex).GetCell(i + 1).CellStyle = dataErrorStyle;
                    }


                    rowIndex++;
                }

                int index = devices.FindIndex((Model.Device d) => d.name == item.series);
                if (index == -1)
                {
                    continue;
                }



                var newCell = dataRow.CreateCell(index + 1);
                newCell.CellStyle = commStyle;

                if (item.value == null)
                {
                    newCell.SetCellValue("[" + Bll.Language.Translate("Model not supported") + "]");
                }
                else
                {
                    newCell.SetCellValue(Math.Round((float)item.value, 2).ToString() + unitText);
                }




            }
        }

    }
}
