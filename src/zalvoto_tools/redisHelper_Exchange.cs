/*
 * Fetches a company's id and name by appkey from a web service, and relays messages from Redis
 * channels to a static event. Set_init2 picks POST, GET or SOAP from [system] posttype, trims the
 * reply and parses the rest as XML into a DataSet. Subscribe lazily opens one shared multiplexer
 * from [system] redisServer and forwards each message on a channel to onRecviceChanged.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using StackExchange.Redis;

namespace zalvoto_tools
{
    /// <summary>
    /// 企业信息校验与 Redis 消息订阅
    /// </summary>
    public class redisHelper_Exchange
    {
        public delegate void onRecviceHandle(string channel, string message);
        public static event onRecviceHandle onRecviceChanged;

        private static ConnectionMultiplexer redis = null;

        //按 APPKEY 向解忧平台取企业信息，返回 {企业编号, 企业名称}；失败时只有一个元素（失败原因）
        public static string[] Set_init2(string appkey, string url, string sourceName)
        {
            Hashtable aHst = new Hashtable();
            aHst.Add("appkey", appkey);
            aHst.Add("Linces", "zalvoto");
            try
            {
                string postresult = "";
                // Any posttype other than POST or GET, compared upper-cased, falls through to
                // SOAP.
                switch (IniFiles.ReadString("system", "posttype", "POST").ToUpper())
                {
                    case "POST":
                        postresult = WebserviceHelper.QueryPostWebService_String(url, "Get_Company_Info", aHst, 30000);
                        break;
                    case "GET":
                        postresult = WebserviceHelper.QueryGetWebService_String(url, "Get_Company_Info", aHst, 30000);
                        break;
                    default:
                        postresult = WebserviceHelper.QuerySoapWebService_String(url, "Get_Company_Info", aHst, 30000);
                        break;
                }
                // A reply with "Error" starting at index 2 is handed back unlogged as the
                // single-element failure result.
                if (postresult.IndexOf("Error") == 2)
                    return new string[] { postresult };

                DataSet ds = new DataSet();
                // Two characters are dropped from each end before parsing; a reply shorter than
                // four characters makes Substring throw, which lands in the catch, as does a reply
                // with no table or row.
                ds.ReadXml(new StringReader(postresult.Substring(2, postresult.Length - 4)));
                DataRow row = ds.Tables[0].Rows[0];
                return new string[] { row["companyid"].ToString(), row["companyname"].ToString() };
            }
            catch (Exception ex)
            {
                FileLogs.WriteLog(sourceName, "获取企业信息时失败：" + ex.Message);
                return new string[] { ex.Message };
            }
        }

        //订阅频道（每个频道一次），收到消息时触发 onRecviceChanged；Redis 地址取配置 [system] redisServer
        public static void Subscribe(string channel)
        {
            if (redis == null)
                redis = ConnectionMultiplexer.Connect(IniFiles.ReadString("system", "redisServer", "127.0.0.1:6379"));
            // Unsubscribing first drops this multiplexer's earlier handler for the channel, so
            // repeated calls keep one Redis callback; every delegate added to onRecviceChanged
            // still runs once per message.
            redis.GetSubscriber().Unsubscribe(RedisChannel.Literal(channel));
            redis.GetSubscriber().Subscribe(RedisChannel.Literal(channel), (ch, message) => onRecviceChanged?.Invoke(ch, message));
        }
    }
}
