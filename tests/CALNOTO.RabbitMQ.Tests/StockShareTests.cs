/*
 * Integration tests that call the APIs through Program.Call against a live database, and once
 * through the queue, then read the tables back. Before each test the constructor empties the
 * tables and seeds sizes S and M, depot 1 in east and depot 2 in west, and clothing 11, 12 and 13
 * of style 1 (colour 1 S, colour 1 M, colour 2 S) plus 21 of style 2. It also seeds stock 5 and 3
 * of clothing 11 at depots 1 and 2, plus 4 of 12 and 7 of 21 at depot 1.
 */
using Cloud.Public;
using Cloud.Public.BusinessLogic.RabbitMQ;
using Cloud.Public.Entity;
using Newtonsoft.Json.Linq;
using Xunit;

public class StockShareTests
{
    static void Sql(string sql) { using var db = new CloudRequest().GetDbBase(); db.Execute(sql); }
    /// <summary>
    /// Gives the first column of the first row; a query with no rows throws.
    /// </summary>
    static string Get(string sql) { using var db = new CloudRequest().GetDbBase(); return Convert.ToString(db.Query(sql)[0].Values.First()); }
    static CloudDataEntity Call(params string[] args) => Program.Call(args);
    static string Rows(string data, params string[] names) => string.Join(",", JArray.Parse(data).Select(r => string.Join(" ", names.Select(n => r[n]))));

    public StockShareTests() => Sql(string.Concat("b_style b_size b_depot b_clothing d_stock c_next_stockshare_style c_next_stockshare_depot c_next_stockshare c_next_stockshare_hjhistory calnoto_power.s_select"
        .Split().Select(t => $"DELETE FROM {t};")) + @"INSERT INTO b_style VALUES (1,'ST01','Shirt'),(2,'ST02','Coat'); INSERT INTO b_size VALUES (1,'S',1),(2,'M',2);
INSERT INTO b_depot VALUES (1,'D01','North','east'),(2,'D02','South','west');
INSERT INTO b_clothing VALUES (11,1,1,1),(12,1,1,2),(13,1,2,1),(21,2,1,1); INSERT INTO d_stock VALUES (1,11,5),(2,11,3),(1,12,4),(1,21,7)");

    [Theory]
    [InlineData("style", "depot", "7")]
    [InlineData("depot", "style", "3")]
    public void SetListAndRemoveShared(string kind, string other, string left)
    {
        // User 1 selects ids 1 and 2 and user 2 selects 2. set must add only user 1's two and make
        // clothing 11's shared stock 8, its stock over both depots.
        Sql($"INSERT INTO c_next_stockshare_{other}({other}_id) VALUES (1),(2); INSERT INTO calnoto_power.s_select VALUES (1,'b_{kind}',1),(1,'b_{kind}',2),(2,'b_{kind}',2)");
        Assert.Equal(2, Call($"business.stockshare.{kind}.set").RecordCount);
        Assert.Equal("8", Get("SELECT nums FROM c_next_stockshare WHERE clothing_id=11"));
        var page = Call($"business.stockshare.{kind}.page.get", "pageindex=1", "pagesize=10", $"{kind}id=02");
        Assert.Equal("1 2", page.RecordCount + " " + Rows(page.Data, "id"));
        // Now user 1 selects only id 1, so del leaves id 2: 7 of clothing 21 under style 2, or 3
        // of clothing 11 at depot 2.
        Sql("DELETE FROM calnoto_power.s_select WHERE userid=1 AND id=2");
        Call($"business.stockshare.{kind}.del");
        Assert.Equal(left, Get("SELECT SUM(nums) FROM c_next_stockshare"));
        Assert.Null(Call("business.no.such"));
    }

    [Fact]
    public void OnlineSaleTakesSharedStockAndClearsItsPendingRow()
    {
        // Selling 2 on bill B1 takes 8 to 6, deletes B1's pending mark 1 row and appends a mark 0
        // row, leaving B2's row.
        Sql("INSERT INTO c_next_stockshare VALUES (11,8); INSERT INTO c_next_stockshare_hjhistory(mark,itemname,bill_code,clothing_id,nums) VALUES (1,'NEXT订单-核减','B1',11,2),(1,'NEXT订单-核减','B2',11,1)");
        Call("business.rabbitMQ.stockshare.do", "online_flag=1", "itemname=NEXT订单", "bill_code=B1", "clothing_id=11", "nums=2");
        Assert.Equal("6", Get("SELECT nums FROM c_next_stockshare WHERE clothing_id=11"));
        Assert.Equal("1 NEXT订单-核减 B2 1,0 NEXT订单 B1 2", Get("SELECT GROUP_CONCAT(CONCAT_WS(' ',mark,itemname,bill_code,nums) ORDER BY id) FROM c_next_stockshare_hjhistory"));
    }

    [Fact]
    public void RecalculationOfIdsOrAllDeductsPendingRows()
    {
        Sql("INSERT INTO c_next_stockshare_style(style_id) VALUES (1),(2); INSERT INTO c_next_stockshare_depot(depot_id) VALUES (1); INSERT INTO c_next_stockshare VALUES (99,1); INSERT INTO c_next_stockshare_hjhistory(mark,clothing_id,nums) VALUES (1,11,2),(0,12,1)");
        // Clothing 11 gets its depot-1 stock of 5 less the pending 2, 99 is dropped, and the mark
        // 0 row for 12 is not deducted. The full run then gives 3+4+0+7 = 14 over four rows.
        Call("business.rabbitMQ.stockshare.do", "ids=11,99");
        Assert.Equal("11 3", Get("SELECT GROUP_CONCAT(clothing_id,' ',nums) FROM c_next_stockshare"));
        Call("business.rabbitMQ.stockshare.do");
        Assert.Equal("4 14", Get("SELECT CONCAT_WS(' ',COUNT(*),SUM(nums)) FROM c_next_stockshare"));
    }

    [Fact]
    public void QueuedTestSaleChangesSharedStockWhenConsumed()
    {
        Sql("INSERT INTO c_next_stockshare VALUES (11,8)");
        string queue = EnumProducterType.NextSaleAdd_StockShare.ToString();
        using var conn = ProducterHelper.Connect();
        using var channel = ProducterHelper.OpenQueue(conn, EnumProducterType.NextSaleAdd_StockShare);
        // Purged so that BasicGet reads only this test's message.
        channel.QueuePurge(queue);
        Call("business.stockshare.change.test", "bill_code=B9", "clothing_id=11", "nums=3");
        Program.Consume(channel.BasicGet(queue, true).Body.ToArray());
        Assert.Equal("5", Get("SELECT nums FROM c_next_stockshare WHERE clothing_id=11"));
    }

    [Fact]
    public void QueryAllocatableAndSharedStockInSteps()
    {
        Sql("INSERT INTO c_next_stockshare_style(style_id) VALUES (1),(2); INSERT INTO c_next_stockshare VALUES (11,8),(21,6)");
        // With regions east only depot 1 counts, so style 1 colour 1 has 5 of S and 4 of M
        // allocatable. Step 2 takes the table named in step 1's Data.
        var step1 = Call("business.current.stockshare.query", "stepname=1.计算可配和共享库存", "regions=east");
        var step2 = JObject.Parse(Call("business.current.stockshare.query", "stepname=2.汇总计算数据", "temptable=" + JObject.Parse(step1.Data)["temptable"]).Data);
        Assert.Equal("S,M", Rows((string)step2["fs"], "fieldname"));
        Assert.Equal("1 ST01 1 可配库存 5 4,2 ST01 1 共享库存 8 0,3 ST01 2 可配库存 0 0,4 ST01 2 共享库存 0 0,5 ST02 1 可配库存 7 0,6 ST02 1 共享库存 6 0",
            Rows((string)step2["items"], "xuhao", "styleid", "color_id", "item", "S", "M"));
        Assert.Null(Call("business.current.stockshare.query", "stepname=2.汇总计算数据", "temptable=x;DROP TABLE b_style").Data);
    }

    [Fact]
    public void PagedSharedStockOfOneStyle()
    {
        Sql("INSERT INTO c_next_stockshare_depot(depot_id) VALUES (1),(2)");
        var first = Call("business.current.stocksharesub.query", "style_id=1", "pageindex=1", "pagesize=4");
        Assert.Equal("6 D01 1 S 5,D01 1 M 4,D01 2 S 0,D02 1 S 3", first.RecordCount + " " + Rows(first.Data, "depotid", "color_id", "sizeid", "nums"));
        // Page 2 passes only the table named in page 1's MessageInfo. Three clothing at two depots
        // give six rows, and colour 2 alone gives two.
        var next = Call("business.current.stocksharesub.query", "temptable=" + first.MessageInfo, "pageindex=2", "pagesize=4");
        Assert.Equal("D02 1 M 0,D02 2 S 0", Rows(next.Data, "depotid", "color_id", "sizeid", "nums"));
        Assert.Equal(2, Call("business.current.stocksharesub.query", "style_id=1", "color_id=2", "pageindex=1", "pagesize=4").RecordCount);
    }
}
