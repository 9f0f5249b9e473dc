/*
 * Runs the stock-share SQL on the DbBase each caller passes in and returns affected rows, a page
 * or a table name. The style and depot methods share three templates. In them {0} is the kind and
 * {1} the database holding s_select, so a user's selection there is copied into or deleted from
 * c_next_stockshare_{kind}. The step query and download methods create work tables whose names
 * callers pass back to later calls.
 */
using Cloud.Public;
using Cloud.Public.Entity;

namespace CALNOTO.RabbitMQ.DataAccess
{
    public class DAStockShare
    {
        /// <summary>
        /// Rows that clash with a unique key are skipped instead of failing the insert.
        /// </summary>
        const string SetSql = "INSERT IGNORE INTO c_next_stockshare_{0}({0}_id,username,createtime) SELECT id,@username,NOW() FROM {1}.s_select WHERE userid=@userid AND tablename='b_{0}'";
        const string DelSql = "DELETE FROM c_next_stockshare_{0} WHERE {0}_id IN (SELECT id FROM {1}.s_select WHERE userid=@userid AND tablename='b_{0}')";
        /// <summary>
        /// A null code becomes '' and matches all rows; code "02" matches ST02 or D02.
        /// </summary>
        const string PageSql = "SELECT b.id,b.{0}id,{1},a.username,a.createtime FROM c_next_stockshare_{0} a INNER JOIN b_{0} b ON b.id=a.{0}_id WHERE b.{0}id LIKE CONCAT('%',IFNULL(@code,''),'%')";

        /// <summary>
        /// nums is a delta; a clothing_id with no row changes nothing and returns 0.
        /// </summary>
        public int Update(DbBase dbase, string clothing_id, int nums) =>
            dbase.Execute("UPDATE c_next_stockshare SET nums=nums+@nums WHERE clothing_id=@clothing_id", new { clothing_id, nums });

        public int Add(DbBase dbase, object model) => dbase.Insert("c_next_stockshare_hjhistory", model);

        public int Exec_proc_calc_stock_share(DbBase dbase) => dbase.Execute("CALL proc_calc_stock_share()");

        public int Exec_proc_calc_stock_share_bill(DbBase dbase, string ids) => dbase.Execute("CALL proc_calc_stock_share_bill(@ids)", new { ids });

        public int SetStockShareStyle(DbBase dbase, string powerdb, string userid, string username) => dbase.Execute(string.Format(SetSql, "style", powerdb), new { userid, username });

        public int DelStockShareStyle(DbBase dbase, string powerdb, string userid, string username) => dbase.Execute(string.Format(DelSql, "style", powerdb), new { userid });

        public int SetStockShareDepot(DbBase dbase, string powerdb, string userid, string username) => dbase.Execute(string.Format(SetSql, "depot", powerdb), new { userid, username });

        public int DelStockShareDepot(DbBase dbase, string powerdb, string userid, string username) => dbase.Execute(string.Format(DelSql, "depot", powerdb), new { userid });

        public DbPageTable GetStockShareStylePager(DbBase dbase, DbPageTable pageTable, CloudParamEntity param) =>
            dbase.QueryPage(pageTable, string.Format(PageSql, "style", "b.stylename"), "styleid", new { code = param.Get("styleid").Value });

        public DbPageTable GetStockShareDepotPager(DbBase dbase, DbPageTable pageTable, CloudParamEntity param) =>
            dbase.QueryPage(pageTable, string.Format(PageSql, "depot", "b.depotname,b.region"), "depotid", new { code = param.Get("depotid").Value });

        public string StepQueryFirstInfo(DbBase dbase, CloudParamEntity param, string stepname, string temptable)
        {
            if (stepname.Equals("1.计算可配和共享库存"))
            {
                // One row per clothing of a shared style. kp_nums sums stock over depots in the
                // comma-separated regions, or over all depots when regions is empty or null;
                // share_nums is 0 when there is no share row.
                dbase.Execute(string.Format(@"CREATE TABLE {0} AS SELECT c.style_id,b.styleid,c.color_id,c.size_id,
IFNULL((SELECT SUM(d.nums) FROM d_stock d INNER JOIN b_depot p ON p.id=d.depot_id WHERE d.clothing_id=c.id AND (IFNULL(@regions,'')='' OR FIND_IN_SET(p.region,@regions))),0) kp_nums,
IFNULL((SELECT s.nums FROM c_next_stockshare s WHERE s.clothing_id=c.id),0) share_nums
FROM b_clothing c INNER JOIN c_next_stockshare_style ss ON ss.style_id=c.style_id INNER JOIN b_style b ON b.id=c.style_id", temptable), new { regions = param.Get("regions").Value });
            }
            else if (stepname.Equals("2.汇总计算数据"))
            {
                DbArray sizes = dbase.Query(string.Format("SELECT DISTINCT b.id,b.sizeid,b.showorder FROM {0} a INNER JOIN b_size b ON a.size_id=b.id ORDER BY b.showorder", temptable));
                // One column per size, in showorder. With S (id 1) and M (id 2), each SELECT
                // yields `S`=SUM(IF(size_id=1,…)) and `M`, once for kp_nums and once for
                // share_nums, with its label in item.
                string items = string.Join(" UNION ALL ", new[] { ("可配库存", "kp_nums"), ("共享库存", "share_nums") }.Select(i => $"SELECT styleid,color_id,'{i.Item1}' item"
                    + string.Concat(sizes.Select(s => $",CAST(SUM(IF(size_id={s["id"]},{i.Item2},0)) AS SIGNED) `{s["sizeid"].ToString().Replace("`", "``")}`"))
                    + $" FROM {temptable} GROUP BY styleid,color_id"));
                string total = temptable + "_sum";
                // The sort key item='共享库存' is 0 for the kp_nums row, so that row precedes the
                // share_nums row of the same colour.
                dbase.Execute($"CREATE OR REPLACE TABLE {total} AS SELECT ROW_NUMBER() OVER (ORDER BY styleid,color_id,item='共享库存') xuhao,x.* FROM ({items}) x");
                return total;
            }
            return temptable;
        }

        public string CreateTempDownloadTB(DbBase dbase, string styleid, string colorid)
        {
            string temptable = "tmp_" + Guid.NewGuid().ToString("N");
            // LEFT JOIN plus IFNULL gives 0 where a shared depot holds none. colorid '' means all
            // colours, while a null colorid matches nothing because both OR branches are NULL.
            dbase.Execute(string.Format(@"CREATE TABLE {0} AS SELECT p.depotid,p.depotname,c.color_id,z.sizeid,z.showorder,IFNULL(d.nums,0) nums
FROM c_next_stockshare_depot sd INNER JOIN b_depot p ON p.id=sd.depot_id
INNER JOIN b_clothing c ON c.style_id=@styleid AND (@colorid='' OR c.color_id=@colorid) INNER JOIN b_size z ON z.id=c.size_id
LEFT JOIN d_stock d ON d.depot_id=p.id AND d.clothing_id=c.id", temptable), new { styleid, colorid });
            return temptable;
        }

        public DbPageTable GetTempDownloadTBSubsPager(DbBase dbase, DbPageTable pageTable, string temptable) =>
            dbase.QueryPage(pageTable, "SELECT * FROM " + temptable, "depotid,color_id,showorder");
    }
}
