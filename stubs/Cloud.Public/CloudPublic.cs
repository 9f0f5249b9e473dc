// Stands in for the maker's Cloud.Public framework: only the members that BLStockShare, DAStockShare and the host call.
using System.Text;
using MySqlConnector;
using Newtonsoft.Json;
using RabbitMQ.Client;
using Cloud.Public.Entity;

namespace Cloud.Public
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class ApiAttrAttribute : Attribute
    {
        public string Name, Caption;
        public ApiAttrAttribute(string caption) { Caption = caption; }
        public ApiAttrAttribute(string name, string caption) { Name = name; Caption = caption; }
    }

    public class CloudDataEntity
    {
        public string Data, MessageInfo;
        public int RecordCount;
    }

    public enum CloudDataType { String }

    public class CloudParam
    {
        public string Value;
        public int ToInt32() => Convert.ToInt32(Value);
        public long ToIn64() => Convert.ToInt64(Value);
    }

    public class CloudParamEntity : Dictionary<string, CloudParam>
    {
        public void Set(string name, string value, CloudDataType type) => this[name] = new CloudParam { Value = value };
        public CloudParam Get(string name) => TryGetValue(name, out var p) ? p : new CloudParam();
    }

    public class DbObject : Dictionary<string, object>
    {
        public void Set(string name, object value) => this[name] = value;
    }

    public class DbArray : List<DbObject> { }

    public static class JsonHelper
    {
        public static string ModelToJson<T>(T model) => JsonConvert.SerializeObject(model);
        public static T JsonToModel<T>(string json) => JsonConvert.DeserializeObject<T>(json);
        public static string ModelTofastJSON<T>(T model) => ModelToJson(model);
    }

    public static class Settings
    {
        public static string Get(string name, string value) => Environment.GetEnvironmentVariable(name) ?? value;
    }

    public class DbBase : IDisposable
    {
        readonly MySqlConnection conn;
        MySqlTransaction tran;
        public DbBase(string connectionString) { conn = new MySqlConnection(connectionString); conn.Open(); }
        public string Database => conn.Database;
        public void BeginTransaction() => tran = conn.BeginTransaction();
        public void Commit() { tran.Commit(); tran = null; }
        public void Dispose() { tran?.Dispose(); conn.Dispose(); }

        MySqlCommand Command(string sql, object param)
        {
            var cmd = new MySqlCommand(sql, conn, tran);
            foreach (var p in param?.GetType().GetProperties() ?? [])
                cmd.Parameters.AddWithValue("@" + p.Name, p.GetValue(param));
            return cmd;
        }

        public int Execute(string sql, object param = null) => Command(sql, param).ExecuteNonQuery();

        public DbArray Query(string sql, object param = null)
        {
            var rows = new DbArray();
            using var r = Command(sql, param).ExecuteReader();
            while (r.Read())
            {
                var row = new DbObject();
                for (int i = 0; i < r.FieldCount; i++) row.Set(r.GetName(i), r.IsDBNull(i) ? null : r.GetValue(i));
                rows.Add(row);
            }
            return rows;
        }

        public int Insert(string table, object model)
        {
            var names = model.GetType().GetProperties().Select(p => p.Name);
            return Execute($"INSERT INTO {table}({string.Join(",", names)}) VALUES(@{string.Join(",@", names)})", model);
        }

        public int Delete(string table, object where) =>
            Execute($"DELETE FROM {table} WHERE {string.Join(" AND ", where.GetType().GetProperties().Select(p => p.Name + "=@" + p.Name))}", where);

        public DbPageTable QueryPage(DbPageTable page, string sql, string orderBy, object param = null)
        {
            page.RecordCount = Convert.ToInt32(Command($"SELECT COUNT(*) FROM ({sql}) t", param).ExecuteScalar());
            page.Data = Query($"SELECT * FROM ({sql}) t ORDER BY {orderBy} LIMIT {(page.PageIndex - 1) * page.PageSize},{page.PageSize}", param);
            return page;
        }
    }
}

namespace Cloud.Public.Entity
{
    public class DbPageTable
    {
        public int PageIndex, PageSize, RecordCount;
        public DbArray Data;
    }

    public class CloudRequest
    {
        public CloudParamEntity Params = new CloudParamEntity();
        public string UserId, UserName;
        public CloudParam Get(string name) => Params.Get(name);
        public DbBase GetDbBase() => new DbBase(Settings.Get("CLOUD_DBBASE", "Server=localhost;Database=calnoto;User ID=calnoto;Password=calnoto"));
        public DbBase GetDbPower() => new DbBase(Settings.Get("CLOUD_DBPOWER", "Server=localhost;Database=calnoto_power;User ID=calnoto;Password=calnoto"));
        public DateTime GetDate => DateTime.Now;
        public string GetTempTable => "tmp_" + Guid.NewGuid().ToString("N");
    }

    public class BaseBusiness
    {
        public CloudRequest self = new CloudRequest();
    }
}

namespace Cloud.Public.BusinessLogic.RabbitMQ
{
    public enum EnumProducterType { NextSaleAdd_StockShare }

    public static class ProducterHelper
    {
        public static IConnection Connect() => new ConnectionFactory { HostName = Settings.Get("CLOUD_RABBITMQ", "localhost") }.CreateConnection();

        public static IModel OpenQueue(IConnection conn, EnumProducterType type)
        {
            var channel = conn.CreateModel();
            channel.QueueDeclare(type.ToString(), true, false, false, null);
            return channel;
        }

        public static void SendRabbitMQ(CloudParamEntity param, EnumProducterType type, string key, object state, string idName)
        {
            using var conn = Connect();
            using var channel = OpenQueue(conn, type);
            var props = channel.CreateBasicProperties();
            props.Persistent = true;
            channel.BasicPublish("", type.ToString(), props, Encoding.UTF8.GetBytes(JsonHelper.ModelToJson(param)));
        }
    }
}
