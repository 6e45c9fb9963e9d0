using SqlSugar;
using System;
using System.IO;

namespace FlowVision.Helper
{
    /// <summary>
    /// The SQLite database beside the exe; a missing file is created from init.sql.
    /// </summary>
    class DbHelper
    {
        public static SqlSugarClient Db = Open();

        private static SqlSugarClient Open()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string file = Path.Combine(dir, "FlowVision.db");
            bool isNew = !File.Exists(file);
            var db = new SqlSugarClient("Data Source=" + file);
            if (isNew)
            {
                db.Ado.GetDataTable(File.ReadAllText(Path.Combine(dir, "init.sql")));
            }
            return db;
        }
    }
}
