using FlowVision.Helper;
using System.Collections.Generic;
using SqlSugar;
using FlowVision.Model;

namespace FlowVision.Bll
{
    public class Config
    {
       public static Dictionary<string, string> Dict = new Dictionary<string, string>();
        public static void Load()
        {
            var data = DbHelper.Db.Queryable<Model.Config>().ToList();

            foreach (Model.Config item in data)
            {
                Dict.Add(item.key, item.value);
            }
            
        }
    }
}
