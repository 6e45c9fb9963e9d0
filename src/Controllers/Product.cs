using FlowVision.Helper;
using FlowVision.Model;
using System;

namespace FlowVision.Controllers
{
    internal class Product
    {
        public string GetDevUnitDict(string id)
        {

            try
            {
                var data = DbHelper.Db.Queryable<Model.Product>().Where(p => p.id == Convert.ToInt32(id)).ToList()[0].flow_unit_args;

                return JsonHelper.Response(200, data, "success!");
            }catch(Exception)
            {
                return JsonHelper.Response(500, new object(), "faild!");
            }
        
        }

        public string GetList()
        {

            var data = DbHelper.Db.Queryable<Model.Product>().ToList();

            return JsonHelper.Response(200, data, "success!");


        }
    }
}
