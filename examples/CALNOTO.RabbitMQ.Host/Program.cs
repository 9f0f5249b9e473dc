/*
 * Runs the business APIs from the command line or from a queue. Arguments after the API name
 * become string parameters. The method with that ApiAttr name on a BaseBusiness subclass is
 * invoked on a fresh instance, and its result is printed as JSON; the exit code is 1 when no API
 * matches. With consume, each queued message body is instead parsed as parameters for the
 * stock-share recalculation API.
 */
using System.Reflection;
using System.Text;
using Cloud.Public;
using Cloud.Public.BusinessLogic.RabbitMQ;
using Cloud.Public.Entity;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using CALNOTO.RabbitMQ.BusinessLogic;

public static class Program
{
    public static CloudDataEntity Call(string[] args)
    {
        var param = new CloudParamEntity();
        // Each argument is split at its first '=', so "a=b=c" sets a to "b=c"; an argument without
        // '=' makes the slice throw.
        foreach (var a in args.Skip(1)) param.Set(a[..a.IndexOf('=')], a[(a.IndexOf('=') + 1)..], CloudDataType.String);
        return Call(args[0], param);
    }

    static CloudDataEntity Call(string api, CloudParamEntity param)
    {
        var method = typeof(BLStockShare).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseBusiness)))
            .SelectMany(t => t.GetMethods()).FirstOrDefault(m => m.GetCustomAttribute<ApiAttrAttribute>()?.Name == api);
        if (method == null) return null;
        var business = (BaseBusiness)Activator.CreateInstance(method.DeclaringType);
        business.self.Params = param;
        business.self.UserId = Settings.Get("CLOUD_USERID", "1");
        business.self.UserName = Settings.Get("CLOUD_USERNAME", "admin");
        // The method is invoked with no arguments, so API methods read their input from self.
        return (CloudDataEntity)method.Invoke(business, null);
    }

    public static CloudDataEntity Consume(byte[] body) =>
        Call("business.rabbitMQ.stockshare.do", JsonHelper.JsonToModel<CloudParamEntity>(Encoding.UTF8.GetString(body)));

    static int Main(string[] args)
    {
        if (args.FirstOrDefault() == "consume")
        {
            string queue = EnumProducterType.NextSaleAdd_StockShare.ToString();
            using var conn = ProducterHelper.Connect();
            using var channel = ProducterHelper.OpenQueue(conn, EnumProducterType.NextSaleAdd_StockShare);
            var consumer = new EventingBasicConsumer(channel);
            consumer.Received += (s, e) =>
            {
                Console.WriteLine(JsonHelper.ModelToJson(Consume(e.Body.ToArray())));
                // Acked only after handling, since BasicConsume below turns automatic
                // acknowledgement off.
                channel.BasicAck(e.DeliveryTag, false);
            };
            channel.BasicConsume(queue, false, consumer);
            Thread.Sleep(Timeout.Infinite);
        }
        var result = Call(args);
        Console.WriteLine(result == null ? "no API named " + args[0] : JsonHelper.ModelToJson(result));
        return result == null ? 1 : 0;
    }
}
