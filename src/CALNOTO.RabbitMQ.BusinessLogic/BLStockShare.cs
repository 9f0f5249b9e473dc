/*
 * Serves the shared-stock endpoints. A RabbitMQ message either applies one online sale as a direct
 * stock decrement plus a log row, or starts a stored-procedure recalculation for given bills or
 * for everything. The other endpoints cover a test publisher that queues such a sale message, a
 * stepwise query that keeps its work in a temp table whose name the client passes back between
 * calls, paged style and depot lists, and style and depot set/delete operations that rerun the
 * full recalculation. Each method builds its own DAStockShare and opens its own database handles,
 * so calls share no in-memory state.
 */
using System;
using System.Text.RegularExpressions;
using Cloud.Public;
using Cloud.Public.BusinessLogic.RabbitMQ;


namespace CALNOTO.RabbitMQ.BusinessLogic
{
    /// <summary>
    /// 【共享库存】计算共享库存
    /// </summary>
    [ApiAttr("共享库存处理")]
    public class BLStockShare : Cloud.Public.Entity.BaseBusiness
    {

        /// <summary>
        /// Handles a queued stock-share message and picks one of three paths. If online_flag is
        /// "1", it applies a single sale incrementally and returns. Otherwise, if ids is non-empty,
        /// it recalculates those bills, and if ids is empty it runs the full recalculation.
        /// </summary>
        [ApiAttr("business.rabbitMQ.stockshare.do", "接收RabbitMQ消息-共享库存处理")]
        public CloudDataEntity RabbitMQOpeStockShare()
        {
            CloudDataEntity result = new CloudDataEntity();
            //消息队列中加入库存加减
            DataAccess.DAStockShare m_DAStockShare = new DataAccess.DAStockShare();

            string online_flag = self.Get("online_flag").Value;
            string ids = self.Get("ids").Value;
            using (var dbase = self.GetDbBase())
            {
                // Only the exact string "1" selects the incremental path, and a missing flag is
                // checked for null first, so it falls through to recalculation.
                if (online_flag != null && online_flag.Equals("1"))
                {
                    // Parses clothing_id as Int64 and nums as Int32, and stamps the current time
                    // from self.GetDate. Add stores this model, and its bill_code and clothing_id
                    // later select the history row to delete.
                    var model = new
                    {
                        itemname = self.Get("itemname").Value,
                        bill_code = self.Get("bill_code").Value,
                        clothing_id = self.Get("clothing_id").ToIn64(),
                        nums = self.Get("nums").ToInt32(),
                        online_time = self.GetDate,
                        comment = self.Get("comment").Value
                    };

                    //此处是NEXT销售单 实时计算库存
                    dbase.BeginTransaction();
                    // The quantity is negated before Update, so nums = 3 passes -3 and a positive
                    // sale lowers stock. Update and Add run in one transaction and are committed
                    // together.
                    m_DAStockShare.Update(dbase, self.Get("clothing_id").Value, -1 * model.nums);
                    m_DAStockShare.Add(dbase, model);
                    dbase.Commit();
                    //经过成功计算后将 待核减库存的【库存历史表】记录删除
                    try
                    {
                        // Runs after Commit and outside the transaction. Any exception here is
                        // swallowed, so the stock change stays committed and the handler still
                        // returns normally. Only rows matching mark 1, this itemname, bill_code
                        // and clothing_id are removed.
                        dbase.Delete("c_next_stockshare_hjhistory", new { mark = 1, itemname = "NEXT订单-核减", bill_code = model.bill_code, clothing_id = model.clothing_id });
                    }
                    catch { }
                    // The early return keeps an incremental sale from also triggering a bill or
                    // full recalculation.
                    return result;
                }
                if (!string.IsNullOrEmpty(ids))
                {
                    // The ids string goes to the procedure unchanged.
                    m_DAStockShare.Exec_proc_calc_stock_share_bill(dbase, ids);
                }
                else
                {
                    m_DAStockShare.Exec_proc_calc_stock_share(dbase);
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a sale message from bill_code, clothing_id, nums and comment, then publishes it.
        /// It sets online_flag to "1", the value RabbitMQOpeStockShare checks for its incremental
        /// path. Nothing is written to the database here, and the result is always empty.
        /// </summary>
        [ApiAttr("business.stockshare.change.test", "共享库存变更测试")]
        public CloudDataEntity TestStockShareChange()
        {
            CloudDataEntity result = new CloudDataEntity();
            DataAccess.DAStockShare m_DAStockShare = new DataAccess.DAStockShare();

            string bill_code = self.Get("bill_code").Value;
            string clothing_id = self.Get("clothing_id").Value;
            string nums = self.Get("nums").Value;
            string comment = self.Get("comment").Value;

            self.Params.Set("online_flag", "1", CloudDataType.String);
            self.Params.Set("itemname", "NEXT订单", CloudDataType.String);
            self.Params.Set("bill_code", bill_code, CloudDataType.String);
            self.Params.Set("clothing_id", clothing_id, CloudDataType.String);
            // nums is stored as a string. RabbitMQOpeStockShare reads it back with ToInt32.
            self.Params.Set("nums", nums, CloudDataType.String);
            self.Params.Set("comment", comment, CloudDataType.String);

            // Params is serialized to JSON and parsed back into a CloudParamEntity, and that
            // result is what gets published.
            ProducterHelper.SendRabbitMQ(
                JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson<CloudParamEntity>(self.Params)),
                      EnumProducterType.NextSaleAdd_StockShare
                      , "", null, "id");

            return result;
        }


        /// <summary>
        /// 查询可配库存共享库存
        /// </summary>
        [ApiAttr("business.current.stockshare.query", "查询可配库存共享库存")]
        public CloudDataEntity QueryFirstInfo()
        {
            CloudDataEntity result = new CloudDataEntity();
            string stepname = self.Get("stepname").Value;
            string regions = self.Get("regions").Value;
            string temptable = self.Get("temptable").Value;
            using (var dbase = self.GetDbBase())
            {
                DataAccess.DAStockShare m_DAStockShare = new DataAccess.DAStockShare();

                Cloud.Public.DbObject dbo = new DbObject();
                // stepname has to be supplied, because calling Equals on a null Value throws
                // NullReferenceException.
                if (stepname.Equals("1.计算可配和共享库存"))
                {
                    // The incoming temptable is ignored at this step and replaced by a newly
                    // generated name, which the client must send back for later steps.
                    temptable = self.GetTempTable;
                    m_DAStockShare.StepQueryFirstInfo(dbase, self.Params, stepname, temptable);

                    DbObject dbtemp = new DbObject();
                    dbtemp.Set("temptable", temptable);
                    result.Data = JsonHelper.ModelToJson<DbObject>(dbtemp);
                }
                else if (stepname.Equals("2.汇总计算数据"))
                {
                    // The name is formatted straight into SQL below, so only word characters, #,
                    // dot and square brackets are allowed. For example, "#tmp1" passes but "a; b"
                    // fails and returns an empty result. An empty name skips this check.
                    if (!string.IsNullOrEmpty(temptable) && !Regex.IsMatch(temptable, @"^[\w#\.\[\]]+$"))
                    {
                        return result;
                    }
                    string temptablename = m_DAStockShare.StepQueryFirstInfo(dbase, self.Params, stepname, temptable);
                    // Rows come from the table name that StepQueryFirstInfo returns, ordered by
                    // xuhao.
                    DbArray dbitems = dbase.Query(string.Format(@"SELECT a.* FROM {0} a ORDER BY a.xuhao; ", temptablename));
                    // The size list is read from the caller's temptable instead, joined to b_size.
                    // It is de-duplicated by sizeid and ordered by showorder, which gives the
                    // client its column headers in fs.
                    DbArray dbfs = dbase.Query(string.Format(@"SELECT DISTINCT b.sizeid AS fieldname,b.sizeid as caption,b.showorder FROM {0} a INNER JOIN b_size b ON a.size_id=b.id ORDER BY b.showorder", temptable));
                    DbObject m = new DbObject();
                    m.Set("fs", JsonHelper.ModelToJson<DbArray>(dbfs));
                    m.Set("items", JsonHelper.ModelToJson<DbArray>(dbitems));
                    result.Data = JsonHelper.ModelToJson<DbObject>(m);
                }
                else
                {
                    m_DAStockShare.StepQueryFirstInfo(dbase, self.Params, stepname, temptable);
                    dbo.Set("temptable", temptable);
                    result.Data = JsonHelper.ModelToJson<DbObject>(dbo);
                }
            }
            return result;
        }

        /// <summary>
        /// 查询共享库存具体数据
        /// </summary>
        [ApiAttr("business.current.stocksharesub.query", "查询共享库存")]
        public CloudDataEntity QueryFirstInfosub()
        {
            CloudDataEntity result = new CloudDataEntity();
            string temptable = self.Get("temptable").Value;
            string styleid = self.Get("style_id").Value;
            string colorid = self.Get("color_id").Value;
            Cloud.Public.Entity.DbPageTable pageTable = new Cloud.Public.Entity.DbPageTable();
            pageTable.PageIndex = self.Get("pageindex").ToInt32();
            pageTable.PageSize = self.Get("pagesize").ToInt32();
            using (var dbase = self.GetDbBase())
            {
                DataAccess.DAStockShare m_DAStockShare = new DataAccess.DAStockShare();

                DbObject dbo = new DbObject();
                // A missing colour becomes "" before it is passed to CreateTempDownloadTB.
                if (string.IsNullOrEmpty(colorid))
                {
                    colorid = "";
                }
                if (string.IsNullOrEmpty(temptable))
                {
                    temptable = m_DAStockShare.CreateTempDownloadTB(dbase, styleid, colorid);
                }
                pageTable = m_DAStockShare.GetTempDownloadTBSubsPager(dbase, pageTable, temptable);
                result.Data = JsonHelper.ModelTofastJSON<DbArray>(pageTable.Data);
                result.MessageInfo = temptable;
                result.RecordCount = pageTable.RecordCount;
            }
            return result;
        }


        /// <summary>
        /// 分页查询共享库存款式
        /// </summary>
        [ApiAttr("business.stockshare.style.page.get", "分页查询共享库存款式")]
        public CloudDataEntity GetStockShareStylePager()
        {
            CloudDataEntity result = new CloudDataEntity();
            Cloud.Public.Entity.DbPageTable pageTable = new Cloud.Public.Entity.DbPageTable();
            using (var dbase = self.GetDbBase())
            {
                DataAccess.DAStockShare m_DAStockShare = new DataAccess.DAStockShare();
                pageTable.PageIndex = self.Get("pageindex").ToInt32();
                pageTable.PageSize = self.Get("pagesize").ToInt32();
                pageTable = m_DAStockShare.GetStockShareStylePager(dbase, pageTable, self.Params);
            }
            result.Data = JsonHelper.ModelTofastJSON<DbArray>(pageTable.Data);
            result.RecordCount = pageTable.RecordCount;
            return result;
        }


        /// <summary>
        /// 设置共享库存款式
        /// </summary>
        [ApiAttr("business.stockshare.style.set", "设置共享库存款式")]
        public CloudDataEntity SetStockShareStyle()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var dbpower = self.GetDbPower())
            using (var dbase = self.GetDbBase())
            {
                DataAccess.DAStockShare m_DAStockShare = new DataAccess.DAStockShare();
                m_DAStockShare.SetStockShareStyle(dbase, dbpower.Database, self.UserId, self.UserName);
                m_DAStockShare.Exec_proc_calc_stock_share(dbase);
                Cloud.Public.Entity.DbPageTable pageTable = new Cloud.Public.Entity.DbPageTable();
                pageTable.PageIndex = 1;
                pageTable.PageSize = 100;
                pageTable = m_DAStockShare.GetStockShareStylePager(dbase, pageTable, self.Params);
                result.Data = JsonHelper.ModelTofastJSON<DbArray>(pageTable.Data);
                result.RecordCount = pageTable.RecordCount;
            }
            return result;
        }

        /// <summary>
        /// 删除共享库存款式
        /// </summary>
        [ApiAttr("business.stockshare.style.del", "删除共享库存款式")]
        public CloudDataEntity DelStockShareStyle()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var dbpower = self.GetDbPower())
            using (var dbase = self.GetDbBase())
            {
                DataAccess.DAStockShare m_DAStockShare = new DataAccess.DAStockShare();
                m_DAStockShare.DelStockShareStyle(dbase, dbpower.Database, self.UserId, self.UserName);
                m_DAStockShare.Exec_proc_calc_stock_share(dbase);               
            }
            return result;
        }

        /// <summary>
        /// 分页查询共享库存仓店
        /// </summary>
        [ApiAttr("business.stockshare.depot.page.get", "分页查询共享库存仓店")]
        public CloudDataEntity GetStockShareDepotPager()
        {
            CloudDataEntity result = new CloudDataEntity();
            Cloud.Public.Entity.DbPageTable pageTable = new Cloud.Public.Entity.DbPageTable();
            using (var dbase = self.GetDbBase())
            {
                DataAccess.DAStockShare m_DAStockShare = new DataAccess.DAStockShare();
                pageTable.PageIndex = self.Get("pageindex").ToInt32();
                pageTable.PageSize = self.Get("pagesize").ToInt32();
                pageTable = m_DAStockShare.GetStockShareDepotPager(dbase, pageTable, self.Params);
            }
            result.Data = JsonHelper.ModelTofastJSON<DbArray>(pageTable.Data);
            result.RecordCount = pageTable.RecordCount;
            return result;
        }


        /// <summary>
        /// 设置共享库存仓店
        /// </summary>
        [ApiAttr("business.stockshare.depot.set", "设置共享库存仓店")]
        public CloudDataEntity SetStockShareDepot()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var dbpower = self.GetDbPower())
            using (var dbase = self.GetDbBase())
            {
                DataAccess.DAStockShare m_DAStockShare = new DataAccess.DAStockShare();
                m_DAStockShare.SetStockShareDepot(dbase, dbpower.Database, self.UserId, self.UserName);
                m_DAStockShare.Exec_proc_calc_stock_share(dbase);
                Cloud.Public.Entity.DbPageTable pageTable = new Cloud.Public.Entity.DbPageTable();
                pageTable.PageIndex = 1;
                pageTable.PageSize = 100;
                pageTable = m_DAStockShare.GetStockShareDepotPager(dbase, pageTable, self.Params);
                result.Data = JsonHelper.ModelTofastJSON<DbArray>(pageTable.Data);
                result.RecordCount = pageTable.RecordCount;
            }
            return result;
        }

        /// <summary>
        /// 删除共享库存仓店
        /// </summary>
        [ApiAttr("business.stockshare.depot.del", "删除共享库存仓店")]
        public CloudDataEntity DelStockShareDepot()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var dbpower = self.GetDbPower())
            using (var dbase = self.GetDbBase())
            {
                DataAccess.DAStockShare m_DAStockShare = new DataAccess.DAStockShare();
                m_DAStockShare.DelStockShareDepot(dbase, dbpower.Database, self.UserId, self.UserName);
                m_DAStockShare.Exec_proc_calc_stock_share(dbase);
            }
            return result;
        }
    }
}
