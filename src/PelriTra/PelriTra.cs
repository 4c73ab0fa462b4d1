/*
 * Runs as a Windows service that pulls configuration and records from a web service and writes
 * them into a local SQL Server or MySQL database. start_run reads INI settings, checks the app key
 * through redisHelper_Exchange, then calls Get_SystemDt, which fills the many static fields that
 * every import method reads. A one-minute watchdog (MydoEvent_Main) calls start_run again whenever
 * those fields no longer match the feature list saved in the INI file. An optional one-second
 * timer (MydoEvent) counts ticks and, every expire_minute minutes, runs the download steps in a
 * fixed order. Each web call picks POST, GET or SOAP from PostType, and each download reply is
 * trimmed and parsed as DataSet XML before import.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Timers;
using System.Xml;
using MySql.Data.MySqlClient;
using zalvoto_tools;

namespace PelriTra
{
    /// <summary>
    /// All working state is static and shared by the service callbacks, both timer handlers and the
    /// subscription handler. The instance itself holds only the designer container, so calling
    /// start_run again replaces the configuration for every caller at once.
    /// </summary>
    public class PelriTra : ServiceBase
    {
        /// <summary>
        /// Designer container created in InitializeComponent and released in Dispose(bool) when
        /// disposing is true.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// One-second work timer. It exists only after start_run has run with useTimer set and
        /// isRunTime true; OnPause, OnContinue and OnStop touch it only under those same two flags.
        /// </summary>
        private static System.Timers.Timer t = null;
        /// <summary>
        /// One-minute watchdog timer. start_run always disposes the old instance and builds a new
        /// one, so at most one watchdog is referenced at a time.
        /// </summary>
        private static System.Timers.Timer t_main = null;

        /// <summary>
        /// Defaults to true but is overwritten from the INI "useRedis" key in start_run; when it is
        /// true, a successful start subscribes to the TSourceName channel.
        /// </summary>
        private static bool useRedis = true;
        /// <summary>
        /// Set in start_run to "PelriTra_" plus AppKey and used as the log source, the event-log
        /// source and the subscription channel; it stays empty until start_run runs.
        /// </summary>
        private static string TSourceName = "";

        private static bool useTimer = false;
        /// <summary>
        /// Starts false, so WriteLog writes nothing until start_run reads the INI key, whose
        /// default there is true.
        /// </summary>
        private static bool writeLogs = false;

        /// <summary>
        /// Connection string handed to the SQL Server or MySQL helpers; a non-empty value adds
        /// "DB|" to the recorded feature list.
        /// </summary>
        private static string LocalDB = "";
        /// <summary>
        /// SQL text used by ImportData when no status column is configured; a '|' inside it splits
        /// it into several statements that all run with the same parameters.
        /// </summary>
        private static string LocalUpdateSQL = "";
        /// <summary>
        /// Read by ImportData_New as "procedure|col1,col2,...": the part before the first '|' is
        /// the stored procedure, the part after it lists the row columns passed as parameters.
        /// </summary>
        private static string LocalNewUpdateSQL = "";

        /// <summary>
        /// "mssql" selects the SqlClient path in the import methods, and any other value selects
        /// the MySQL path; Get_SystemDt supplies "mssql" when the parameter is absent.
        /// </summary>
        private static string LocalDBType = "";
        private static string AppKey = "";
        /// <summary>
        /// Minutes between download rounds. MydoEvent starts a round once expire_time reaches
        /// expire_minute * 60, so 30 means a round every 1800 one-second ticks; a value of 0 or
        /// less never starts a round.
        /// </summary>
        private static int expire_minute = 30;
        /// <summary>
        /// Count of one-second ticks since the last round; start_run and each round reset it to 0.
        /// </summary>
        private static int expire_time = 0;

        //读配置参数
        private static readonly string webServiceUrl = IniFiles.ReadString("system", "webServiceUrl", "http://service.example/EFwebService_Synchro.asmx");        
        /// <summary>
        /// Index-aligned with LocalReplaceColumn_Table: the column name at position i is translated
        /// using the lookup string at the same position.
        /// </summary>
        private static List<String> LocalReplaceColumn = new List<string>(); //用于替换本地数据的列
        /// <summary>
        /// Each entry is either a "key:value|key:value|" string built from a query, the raw
        /// configured text, or "" when the query gave no usable result; ImportData searches it for
        /// "key:".
        /// </summary>
        private static List<String> LocalReplaceColumn_Table = new List<string>();//用于替换本地数据的关系表
        /// <summary>
        /// Statement text for ImportData_WaitInfo; '|' separates several statements and "#wxfzr#"
        /// is replaced per row before running.
        /// </summary>
        private static string LocalUpdateWaitSQL = ""; //反馈数据更新专用
        /// <summary>
        /// Index-aligned with LocalReplaceWaitColumn_Table, in the same way as the main replace
        /// lists but used only by ImportData_WaitInfo.
        /// </summary>
        private static List<String> LocalReplaceWaitColumn = new List<string>();//用于替换本地数据的列--反馈数据
        private static List<String> LocalReplaceWaitColumn_Table = new List<string>();//用于替换本地数据的关系表--反馈数据
        /// <summary>
        /// Name of the downloaded column whose value picks a statement from
        /// LocalUpdateSQL_Status_Value; when empty, ImportData uses LocalUpdateSQL for every row.
        /// </summary>
        private static string LocalUpdateSQL_Status_Column = "";
        /// <summary>
        /// Index-aligned with LocalUpdateSQL_Status_Value: a parameter row named
        /// "localupdatesql_status_2" with a non-empty value adds "2" here and its value at the same
        /// position there.
        /// </summary>
        private static List<String> LocalUpdateSQL_Status_Name = new List<string>();
        private static List<String> LocalUpdateSQL_Status_Value = new List<string>();        
        /// <summary>
        /// Folder prefix ending in a backslash; ImportData_Picture appends each lower-cased file
        /// name directly to it.
        /// </summary>
        private static string downPicture_SavePath ="";
        /// <summary>
        /// Column names that ImportData reads from each downloaded row and also uses as SQL
        /// parameter names; filled by splitting the configured text on '|'.
        /// </summary>
        private static string[] LocalUpdateParm;
        /// <summary>
        /// Compared after ToUpper, so "post" and "POST" both select the POST helper; any value
        /// other than POST or GET selects the SOAP helper.
        /// </summary>
        private static string PostType = "";
        /// <summary>
        /// Result of redisHelper_Exchange.Set_init2; element 0 is sent as companyid, and every
        /// download and import returns early unless the array has more than one element.
        /// </summary>
        private static string[] CompanyInfo;
        /// <summary>
        /// Parameter names for ImportData_WaitInfo, split on '|' like LocalUpdateParm; Split always
        /// returns at least one element, so an empty setting gives one empty name.
        /// </summary>
        private static string[] LocalUpdateWaitParm;        

        /// <summary>
        /// First table of the "Get_SystemTrans_Valid" reply, holding transname/transvalue rows;
        /// null after any failed fetch, which makes Exists_System return false.
        /// </summary>
        private static DataTable systemDt = null;
        /// <summary>
        /// Set true only when Get_SystemDt receives a parameter table; start_run clears it first,
        /// and both timer handlers call start_run whenever they find it false.
        /// </summary>
        private static bool isRunTime = false;

        /// <summary>
        /// OA table names split on '|'; LocalOAColumns and LocalOAUpdate hold the column list and
        /// stored procedure for the same index.
        /// </summary>
        private static string[] LocalOAParm;
        private static List<String> LocalOAColumns = new List<string>();
        private static List<String> LocalOAUpdate = new List<string>();

        //读取参数表
        private static void Get_SystemDt()
        {
            // Fetches the parameter table from "Get_SystemTrans_Valid" and rebuilds every
            // configuration field from it. systemDt is assigned before any Get_SystemDt_* call
            // because those getters search it; names it lacks are posted back with their defaults
            // through Set_SystemDt. start_run calls this after CompanyInfo is set, and onRecvice
            // calls it on every subscription message.
            string log = "";
            Hashtable aHst = new Hashtable();
            aHst.Add("transtype", "D");
            aHst.Add("appkey",AppKey);
            aHst.Add("Linces", "zalvoto");
            try
            {
                string postresult = "";
                // Same protocol switch used by every web call in this class; the last argument,
                // 30000, is passed as the call timeout.
                switch (PostType.ToUpper())
                {
                    case "POST":
                        postresult = WebserviceHelper.QueryPostWebService_String(webServiceUrl, "Get_SystemTrans_Valid", aHst, 30000);
                        break;
                    case "GET":
                        postresult = WebserviceHelper.QueryGetWebService_String(webServiceUrl, "Get_SystemTrans_Valid", aHst, 30000);
                        break;
                    default:
                        postresult = WebserviceHelper.QuerySoapWebService_String(webServiceUrl, "Get_SystemTrans_Valid", aHst, 30000);
                        break;
                }

                // A reply counts as failed only when "Error" begins at index 2; a reply where the
                // word is missing or sits at any other position goes on to be parsed.
                if (postresult.IndexOf("Error") != 2)
                {
                    DataSet dsdown = new DataSet();
                    // Drops the first two and the last two characters before parsing, so a
                    // 12-character reply yields characters 2 through 9; a reply shorter than four
                    // characters throws and ends in the catch below.
                    using (StringReader stream = new StringReader(postresult.Substring(2, postresult.Length - 4)))
                    {
                        XmlTextReader reader = new XmlTextReader(stream);
                        // A null XmlResolver keeps the reader from fetching external resources
                        // named in the XML, and WhitespaceHandling.All keeps whitespace nodes in
                        // the text handed to ReadXml.
                        reader.XmlResolver = null;
                        reader.WhitespaceHandling = WhitespaceHandling.All;
                        dsdown.ReadXml(reader);//使用DataSet的ReadXml方法读取XML输入流
                        reader.Close();

                        dsdown.Dispose();
                        if (dsdown != null)
                        {
                            WriteLog("获取企业参数配置成功");
                            if (dsdown.Tables.Count > 0)
                            {
                                // Copy gives systemDt its own table, independent of the DataSet
                                // built for this reply.
                                systemDt = dsdown.Tables[0].Copy();
                                isRunTime = true;  //启动运行权限
                            }
                            else
                            {
                                // With no table, systemDt becomes null, so every getter below
                                // finds no row, returns its default and, when insert is true,
                                // posts that default to the server through Set_SystemDt.
                                WriteLog("获取的服务器参数为空，请联系解忧平台");
                                isRunTime = false;
                                systemDt = null;
                            }

                            // Fresh lists are created on every reload so values from an earlier
                            // call are not carried into this one.
                            LocalReplaceColumn = new List<string>();
                            LocalReplaceColumn_Table = new List<string>();
                            LocalUpdateSQL_Status_Name = new List<string>();
                            LocalUpdateSQL_Status_Value = new List<string>();
                            //写入参数表
                            LocalDB = Get_SystemDt_String("localdb", "", "本地数据库连接字符串", true);  //本地数据库连接字符串
                            LocalUpdateSQL = Get_SystemDt_String("localupdatesql", "", "本地数据库更新语句", true);   //本地数据库更新的存储过程
                            // Unlike LocalUpdateSQL, insert is false here, so a missing value is
                            // not registered on the server and simply stays empty.
                            LocalNewUpdateSQL = Get_SystemDt_String("localnewupdatesql", "", "本地数据库更新语句", false);   //本地数据库更新的存储过程

                            LocalUpdateSQL_Status_Column = Get_SystemDt_String("localupdatesql_status_column", "", "本地数据库状态列", true);
                            string localUpdateparm_str = Get_SystemDt_String("localupdateparm", "", "本地数据库更新参数", true);   //本地数据库更新存储过程的参数
                            // Split on '|' keeps empty entries, so "a||b" gives three names, the
                            // middle one empty, and each of them is read as a row column later.
                            LocalUpdateParm = localUpdateparm_str.Split(char.Parse("|"));
                            LocalDBType = Get_SystemDt_String("localdbtype", "mssql", "本地数据库类型", true);  //本地数据库类型

                            // Get_SystemDt_Int uses int.Parse, so a non-numeric stored value
                            // throws here; the catch at the end then nulls systemDt while
                            // isRunTime, already set above, stays true.
                            expire_minute = Get_SystemDt_Int("expire_minute", 1, "系统轮询时间", true);  //客户端同步时间

                            LocalUpdateWaitSQL = Get_SystemDt_String("localupdatewaitsql", "", "本地数据库遗留反馈更新语句", true);   //本地数据库更新的存储过程
                            string localUpdatewaitparm_str = Get_SystemDt_String("localupdatewaitparm", "", "本地数据库遗留反馈更新参数", true);   //本地数据库更新存储过程的参数
                            LocalUpdateWaitParm = localUpdatewaitparm_str.Split(char.Parse("|"));

                            LocalReplaceWaitColumn = new List<string>();
                            LocalReplaceWaitColumn_Table = new List<string>();

                            // Status statements are collected only when a status column is
                            // configured; otherwise ImportData never consults these lists.
                            if (LocalUpdateSQL_Status_Column != "")
                            {
                                int Index = 0;
                                string statusname = "";

                                for (int i = 0; i < systemDt.Rows.Count; i++)
                                {
                                    statusname = systemDt.Rows[i]["transname"].ToString();
                                    // IndexOf matches the prefix anywhere in the name, and 22 is
                                    // the prefix length, so "localupdatesql_status_5" yields "5";
                                    // the row "localupdatesql_status_column" itself also matches
                                    // and adds "column" when its value is non-empty.
                                    Index = statusname.IndexOf("localupdatesql_status_");
                                    // Rows with an empty value are skipped, so every entry in
                                    // LocalUpdateSQL_Status_Value is non-empty text.
                                    if (Index != -1 && systemDt.Rows[i]["transvalue"].ToString() != "")
                                    {
                                        LocalUpdateSQL_Status_Name.Add(statusname.Substring(Index + 22));
                                        LocalUpdateSQL_Status_Value.Add(systemDt.Rows[i]["transvalue"].ToString());
                                    }
                                }
                            }

                            string localOAParm_str = "";
                            //需要下载输出的OA表单名                                   
                            localOAParm_str = Get_SystemDt_String("localoaparm", "", "下载OA表单名称，用|分割", false);     
                            // The OA lists are rebuilt only when the setting is non-empty; when it
                            // is empty they keep whatever an earlier call stored.
                            if(localOAParm_str != "")
                            {
                                LocalOAParm = localOAParm_str.Split('|');
                                LocalOAColumns = new List<string>();
                                LocalOAUpdate = new List<string>();
                                for(int i=0;i<LocalOAParm.Length;i++)
                                {
                                    // Looks up "localoacolumns_" and "localoaupdate_" plus each
                                    // table name, so table "x" reads "localoacolumns_x" and
                                    // "localoaupdate_x"; both are added even when empty to keep
                                    // the three lists index-aligned.
                                    LocalOAColumns.Add(Get_SystemDt_String("localoacolumns_" + LocalOAParm[i], "", "下载OA表单名列名，分割", false));
                                    LocalOAUpdate.Add(Get_SystemDt_String("localoaupdate_" + LocalOAParm[i], "", "下载OA表单更新数据", false));
                                }
                            }

                            //取得图片下载位置参数
                            downPicture_SavePath = Get_SystemDt_String("downpicture_savepath", "", "本地图片下载保存地址", true).Trim();
                            // Keeps the text up to and including the last backslash, so
                            // "D:\pics\a.jpg" becomes "D:\pics\"; a value with no backslash, or
                            // one only at position 0, is kept as it is.
                            if (downPicture_SavePath.LastIndexOf("\\") > 0)
                            {
                                downPicture_SavePath = downPicture_SavePath.Substring(0, downPicture_SavePath.LastIndexOf("\\") + 1);
                            }

                            // Each replace column name selects a setting
                            // "localreplacecolumn_<name>_table"; an empty setting splits into one
                            // empty name, so "localreplacecolumn__table" is read.
                            string[] LocalReplaceColumn_str = Get_SystemDt_String("localreplacecolumn", "", "本地数据替换列", true).Split(char.Parse("|"));
                            for (int i = 0; i < LocalReplaceColumn_str.Length; i++)
                            {
                                LocalReplaceColumn.Add(LocalReplaceColumn_str[i]);
                                // The setting is read twice, first with insert true so a missing
                                // name is registered, then with insert false to fetch the text
                                // itself.
                                if (Get_SystemDt_String("localreplacecolumn_" + LocalReplaceColumn_str[i] + "_table", "", "本地数据替换关系表" + LocalReplaceColumn_str[i], true).StartsWith("SQL"))
                                {
                                    // Substring(3) drops the "SQL" prefix and runs the rest as a
                                    // query on LocalDB through zalvoto_tools.SqlHelper, whatever
                                    // LocalDBType says.
                                    DataSet dss = zalvoto_tools.SqlHelper.ExecuteDataset(LocalDB, CommandType.Text, Get_SystemDt_String("localreplacecolumn_" + LocalReplaceColumn_str[i] + "_table", "", "",false).Substring(3));
                                    // Tables[0] must exist and have at least two columns; any
                                    // further columns are ignored.
                                    if (dss != null && dss.Tables[0].Columns.Count >= 2)
                                    {
                                        string contentStr = "";
                                        for (int k = 0; k < dss.Tables[0].Rows.Count; k++)
                                        {
                                            // Joins the first two columns of each row as "c0:c1|",
                                            // so rows (1,A) and (2,B) give "1:A|2:B|", the form
                                            // ImportData searches with "|key:".
                                            contentStr = contentStr + dss.Tables[0].Rows[k][0].ToString() + ":" + dss.Tables[0].Rows[k][1].ToString() + "|";
                                        }

                                        LocalReplaceColumn_Table.Add(contentStr);
                                    }
                                    else
                                        LocalReplaceColumn_Table.Add("");
                                }
                                else
                                    LocalReplaceColumn_Table.Add(Get_SystemDt_String("localreplacecolumn_" + LocalReplaceColumn_str[i] + "_table", "", "",false));
                            }

                            // Builds the wait lists exactly as above, from
                            // "localreplacewaitcolumn" and the matching
                            // "localreplacewaitcolumn_<name>_table" settings.
                            string[] LocalReplaceWaitColumn_str = Get_SystemDt_String("localreplacewaitcolumn", "", "本地数据遗留反馈替换列", true).Split(char.Parse("|"));
                            for (int i = 0; i < LocalReplaceWaitColumn_str.Length; i++)
                            {
                                LocalReplaceWaitColumn.Add(LocalReplaceWaitColumn_str[i]);
                                if (Get_SystemDt_String("localreplacewaitcolumn_" + LocalReplaceWaitColumn_str[i] + "_table", "", "本地数据遗留反馈替换关系表" + LocalReplaceWaitColumn_str[i], true).StartsWith("SQL"))
                                {
                                    DataSet dss = zalvoto_tools.SqlHelper.ExecuteDataset(LocalDB, CommandType.Text, Get_SystemDt_String("localreplacewaitcolumn_" + LocalReplaceWaitColumn_str[i] + "_table", "", "",false).Substring(3));
                                    if (dss != null && dss.Tables[0].Columns.Count >= 2)
                                    {
                                        string contentStr = "";
                                        for (int k = 0; k < dss.Tables[0].Rows.Count; k++)
                                        {
                                            contentStr = contentStr + dss.Tables[0].Rows[k][0].ToString() + ":" + dss.Tables[0].Rows[k][1].ToString() + "|";
                                        }
                                        LocalReplaceWaitColumn_Table.Add(contentStr);
                                    }
                                    else
                                        LocalReplaceWaitColumn_Table.Add("");
                                }
                                else
                                    LocalReplaceWaitColumn_Table.Add(Get_SystemDt_String("localreplacewaitcolumn_" + LocalReplaceWaitColumn_str[i] + "_table", "", "",false));
                            }

                            //记录已启用的功能
                            if (LocalNewUpdateSQL != "")
                                log += "XD|";
                            // Collects one token per enabled feature, such as "XD|GX1|DB|";
                            // Exists_System later checks each token against the live fields.
                            if (LocalUpdateSQL != "")
                                log += "GX1|";
                            if (LocalUpdateSQL_Status_Column != "" && LocalUpdateSQL_Status_Value.Count > 0)
                                log += "GX2|";
                            if (LocalUpdateWaitSQL != "" && LocalUpdateWaitParm.Length > 0)
                                log += "DJ|";
                            if (downPicture_SavePath != "")
                                log += "TP|";
                            if (LocalDB != "")
                                log += "DB|";

                            // Stored under system/current_system in the INI file, the list that
                            // MydoEvent_Main compares on every watchdog tick.
                            zalvoto_tools.IniFiles.WriteString("system", "current_system", log);
                        }
                        else
                            systemDt = null;
                    }
                }
                else
                    systemDt = null;
            }
            catch (Exception ex)
            {
                // Any failure here, whether network, XML, substring length or int.Parse, is logged
                // and leaves systemDt null, which the next watchdog tick treats as a reason to
                // restart.
                WriteLog(ex.Message);
                systemDt = null;
            }
        }

         //获取参数表指定参数
        static bool Get_SystemDt_Bool(string name, bool def, string memo, bool insert = true)
        {
            // Returns the first row whose transname equals name; only the exact strings "1" and
            // "true" read as true, so "True" reads as false. A missing name posts "1" or "0" when
            // insert is true and returns def.
            DataRow[] dr = null;

            if (systemDt != null)
                dr = systemDt.Select("transname='" + name + "'");

            if (dr != null && dr.Length > 0)
            {
                string value = (dr[0]["transvalue"]).ToString();

                if (value == "1" || value == "true")
                    return true;
                else
                    return false;
            }
            else
            {
                if (insert)
                {
                    if (def)
                        Set_SystemDt(name, "1", memo);
                    else
                        Set_SystemDt(name, "0", memo);
                }

                return def;
            }
        }

        //获取参数表指定参数
        static string Get_SystemDt_String(string name, string def, string memo, bool insert = true)
        {
            // Returns transvalue of the first matching row as text. When systemDt is null or has
            // no such row, def is returned and, when insert is true, posted to the server.
            DataRow[] dr = null;

            if (systemDt != null)
                dr = systemDt.Select("transname='" + name + "'");

            if (dr != null && dr.Length > 0)
            {
                // A row that exists with an empty value returns "", not def, so default text
                // applies only to names missing from the table.
                return (dr[0]["transvalue"]).ToString();
            }
            else
            {
                if(insert)
                    Set_SystemDt(name, def, memo);

                return def;
            }
        }

        //获取参数表指定参数
        static int Get_SystemDt_Int(string name, int def, string memo, bool insert = true)
        {
            // Same lookup as the string getter, but the stored text goes through int.Parse, so an
            // empty or non-numeric value throws instead of falling back to def.
            DataRow[] dr = null;

            if (systemDt != null)
                dr = systemDt.Select("transname='" + name + "'");

            if (dr != null && dr.Length > 0)
            {
                string value = (dr[0]["transvalue"]).ToString();
                return int.Parse(value);
            }
            else
            {
                if (insert)
                    Set_SystemDt(name, def.ToString(), memo);

                return def;
            }
        }
          //写入参数表指定参数
        static void Set_SystemDt(string name,string value,string memo)
        {
            // Posts one parameter row to "Add_SystemTrans" for the company and app key.
            // CompanyInfo must already be set, which start_run does before Get_SystemDt runs.
            Hashtable aHst = new Hashtable();
            aHst.Add("companyid",CompanyInfo[0]);
            aHst.Add("transname", name);
            aHst.Add("isvalid", "1");
            aHst.Add("memo", memo);
            aHst.Add("transtype", "D");
            aHst.Add("appkey", AppKey);

            // A non-empty INI value in the "synchronous" section under the same name replaces the
            // value sent, so a local setting seeds the server. The calling getter still returns
            // its own default this time; the INI value takes effect only when a later fetch
            // returns it.
            if (IniFiles.ReadString("synchronous", name, "") != "")
                value = IniFiles.ReadString("synchronous", name, "");

            aHst.Add("transvalue", value);
            aHst.Add("Linces", "zalvoto");
		    try
            {
           string	postresult = "";
            switch (PostType.ToUpper())
            {
                case "POST":
				 postresult = WebserviceHelper.QueryPostWebService_String(webServiceUrl, "Add_SystemTrans", aHst, 30000);
                    break;
                case "GET":
				postresult =  WebserviceHelper.QueryGetWebService_String(webServiceUrl, "Add_SystemTrans", aHst, 30000);
                    break;
                default:
				postresult =	WebserviceHelper.QuerySoapWebService_String(webServiceUrl, "Add_SystemTrans", aHst, 30000);
                    break;
            }

            // The server reply is only logged; failures are logged and never reach the caller, so
            // Get_SystemDt carries on with its default.
            WriteLog("写入参数配置（"+name + ")"+ postresult);

		    }
		    catch (Exception ex)
		    {
			WriteLog("写入参数配置时失败："+ ex.Message.ToString());
		    }
        }

        public PelriTra()
        {
            InitializeComponent();
            // Lets the service controller send pause and continue, which reach OnPause and
            // OnContinue.
            this.CanPauseAndContinue = true;
        }

        protected override void OnStart(string[] args)
        {
            // All startup work happens in start_run, which catches its own exceptions, so OnStart
            // returns even when configuration cannot be loaded.
            start_run();
        }

        private static void start_run()
        {
            // Full (re)initialisation, called from OnStart and from both timer handlers whenever
            // isRunTime is false or the configuration no longer matches the recorded feature list.
            try
            {
                // The old watchdog is stopped and disposed first, so repeated calls leave only one
                // watchdog timer referenced.
                if (t_main != null)
                {
                    t_main.Stop(); //停止计时
                    t_main.Dispose(); //销毁资源
                    t_main = null;
                }
                // The handler is attached just after Enabled is set; it first fires one 60000 ms
                // interval later, and AutoReset repeats it every minute.
                t_main = new System.Timers.Timer(60000);  //1分钟启动一次
                t_main.AutoReset = true;
                t_main.Enabled = true;
                t_main.Elapsed += new System.Timers.ElapsedEventHandler(MydoEvent_Main);  //调用执行队列

                // Cleared before any work, so only a successful Get_SystemDt in this call can turn
                // processing back on.
                isRunTime = false;
                PostType = IniFiles.ReadString("system", "posttype", "POST");
                useTimer = IniFiles.ReadBool("system", "useTimer", false);
                useRedis = IniFiles.ReadBool("system", "useRedis", true);
                writeLogs = IniFiles.ReadBool("system", "writeLogs", true);
                AppKey = IniFiles.ReadString("synchronous", "appkey", "");

                TSourceName = "PelriTra_" + AppKey;
                // Set_init2 receives the app key, service address and channel name; the check
                // below treats the key as valid only when more than one element comes back and
                // element 0 is non-empty.
                CompanyInfo = redisHelper_Exchange.Set_init2(AppKey, webServiceUrl, TSourceName);

                //判定APPKEY有效性
                if (CompanyInfo.Length > 1 && CompanyInfo[0] != "")
                {
                    WriteLog("APPKEY有效检测通过");
                    Get_SystemDt(); //重新读取参数
                    if (isRunTime)
                    {
                        //启动Redis订阅线程
                        if (useRedis)
                        {
                            //事件挂钩
                            redisHelper_Exchange.onRecviceChanged += new redisHelper_Exchange.onRecviceHandle(onRecvice);
                            // Subscribes to the channel named by TSourceName; onRecvice then
                            // reloads the parameter table for each message received.
                            redisHelper_Exchange.Subscribe(TSourceName);
                            WriteLog("启动订阅消息服务" + TSourceName);
                        }

                        string Str = "";
                        //启动时钟服务
                        if (useTimer)
                        {
                            WriteLog("启动时钟服务...");
                            // Uses a fixed-width form with no space between date and time, so
                            // MydoEvent_Main can compare two such strings with CompareTo and get
                            // time order.
                            IniFiles.WriteString("system", "current_time", DateTime.Now.ToString("yyyy-MM-ddHH:mm:ss"));

                            // Any earlier work timer is stopped and disposed before a new one is
                            // made, so a restart does not leave two one-second timers running.
                            if (t != null)
                            {
                                t.Stop(); //停止计时
                                t.Dispose(); //销毁资源
                                t = null;
                            }
                            t = new System.Timers.Timer(1000);  //1秒钟启动一次
                            t.AutoReset = true;
                            t.Enabled = true;
                            t.Elapsed += new System.Timers.ElapsedEventHandler(MydoEvent);  //调用执行队列
                            isRunTime = true;

                            Str = Str + " 使用时钟功能";
                            // With expire_time reset, the first round starts after expire_minute *
                            // 60 ticks, not straight away.
                            expire_time = 0;
                        }
                        else
                            WriteLog("不需要启动时钟服务...");

                        MyEvent.Warning(TSourceName, (DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ":服务已启动" + Str)); //写入windows日志
                    }
                    else 
                        WriteLog("获取服务器参数失败，可能是网络问题或其他原因，稍后再试!");
                }
                else
                {
                    IniFiles.ReadString("synchronous", "info", "获取企业信息失败，请检查APPK");
                    WriteLog("获取企业信息失败，请检查APPK");
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; with isRunTime still false, the next watchdog tick
                // calls start_run again.
                WriteLog(ex.Message);
            }
        }

        //Redis订阅后处理过程
        private static void onRecvice(string channel, string message)
        {
            // Channel and message text are not inspected; every message simply reloads the whole
            // configuration.
            Get_SystemDt();
        }

        protected override void OnPause()
        {
            base.OnPause();
            // The work timer is stopped only when it was created, that is when isRunTime and
            // useTimer are both true; the watchdog is always stopped, so no restart happens while
            // paused.
            if (isRunTime)
            {
                if (useTimer)
                    t.Stop(); //停止计时
            }
            t_main.Stop();

            WriteLog("暂停时钟服务...");
            MyEvent.Warning(TSourceName, (DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ":服务已暂停")); //写入windows日志
        }

        protected override void OnContinue()
        {
            base.OnContinue();
            // Restarts the work timer under the same two flags as OnPause, then the watchdog.
            if (isRunTime)
            {
                if (useTimer)
                    t.Start();
            }

            t_main.Start();

            WriteLog("继续时钟服务...");
            MyEvent.Warning(TSourceName, (DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ":服务已恢复")); //写入windows日志
        }

        protected override void OnStop()
        {
            // Disposes the work timer only under the flags that created it, then the watchdog, and
            // sets both fields to null.
            if (isRunTime)
            {
                if (useTimer)
                {
                    t.Enabled = false;
                    t.Dispose(); //销毁资源
                    t = null;
                }
            }

            t_main.Enabled = false;
            t_main.Dispose(); //销毁资源
            t_main = null;

            WriteLog("时钟服务销毁...");
            MyEvent.Warning(TSourceName, (DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ":服务已停止")); //写入windows日志
        }

        //插件注册主线监控程序[发现配置参数失效则重新启动服务]
        private static bool Exists_System()
        {
            // Reports false, which makes MydoEvent_Main restart, when the INI feature list is
            // missing or names a feature whose field is now empty. For example "GX1|DB|" with
            // LocalUpdateSQL now "" returns false. A null systemDt also returns false even when
            // every listed field is set.
            string currentSystem = "";
            currentSystem = IniFiles.ReadString("system", "current_system", "");

            if (currentSystem == "")
                return false;

            if (currentSystem.IndexOf("XD|") != -1 && LocalNewUpdateSQL =="")
                return false;

            if (currentSystem.IndexOf("GX1|") != -1 && LocalUpdateSQL == "")
                return false;

            // The "GX2|" token also needs at least one collected status statement, not just a
            // status column name.
            if (currentSystem.IndexOf("GX2|") != -1 && (LocalUpdateSQL_Status_Column == "" || LocalUpdateSQL_Status_Value == null || LocalUpdateSQL_Status_Value.Count == 0))
                return false;

            // LocalUpdateWaitParm comes from Split, which returns at least one element, so in
            // practice only an empty LocalUpdateWaitSQL fails the "DJ|" check.
            if (currentSystem.IndexOf("DJ|") != -1 && (LocalUpdateWaitSQL == "" || LocalUpdateWaitParm.Length == 0))
                return false;

            if (currentSystem.IndexOf("TP|") != -1 && downPicture_SavePath == "")
                return false;

            if (currentSystem.IndexOf("DB|") != -1 && LocalDB == "")
                return false;

            if (systemDt == null)
                return false;

            return true;
        }


        //事件触发主动作
        public static void MydoEvent_Main(object source, System.Timers.ElapsedEventArgs e)
        {
            // Runs every minute. When processing is off or Exists_System fails it calls start_run;
            // otherwise it checks that the work timer has started a round recently.
            if (isRunTime)
            {
                if (!Exists_System())
                {
                    WriteLog("********************重新启动服务*********************");
                    start_run();   //重启服务
                }
                else
                {
                    // Allows four round intervals: with expire_minute 30 this is 30 * 60 * 4 =
                    // 7200 seconds, two hours.
                    long autodown_second = expire_minute * 60 * 4;  //4次循环出现一次问题


                    string CurrentTime = IniFiles.ReadString("system", "current_time", "");
                    // current_time is written by start_run and at the start of each round, so an
                    // empty value skips the check.
                    if(CurrentTime !="")
                    {
                        DateTime nowTime = DateTime.Now;
                        nowTime = nowTime.AddSeconds(-autodown_second);
                        // Both strings share one fixed-width format, so "greater than" means the
                        // last recorded round start is older than now minus autodown_second; the
                        // work timer is then switched back on.
                        if (nowTime.ToString("yyyy-MM-ddHH:mm:ss").CompareTo(CurrentTime) > 0)
                        {
                            
                            t.Enabled=true;
                            t.Start();
                            WriteLog("*****************重新开启时钟服务*****************");

                        }
                    }

                    WriteLog("*****************检测事务时钟是否正常****************");

                }
            }
            else
            {
                WriteLog("********************重新启动服务*********************");
                start_run();   //重启服务
            }
        }

        //时钟服务默认处理过程
        private static void MydoEvent(object source, System.Timers.ElapsedEventArgs e)
        {
            // Fires every second. When processing is off it calls start_run from the timer thread;
            // otherwise it adds one to expire_time until a round is due.
            if (!isRunTime)
            {
                WriteLog("********************重新启动服务*********************");
                start_run();   //重启服务
            }
            else
            {
                try
                {
                    if (expire_minute > 0)
                    {
                        // The round starts on the tick where expire_time already equals
                        // expire_minute * 60; with expire_minute 1, that is the 61st tick after a
                        // reset.
                        if (expire_time >= expire_minute * 60)
                        {
                            WriteLog("系统进入指定循环时间，开始处理...");
                            // The timestamp is written before any download, so the watchdog
                            // measures time from the start of the latest round, not its end.
                            IniFiles.WriteString("system", "current_time", DateTime.Now.ToString("yyyy-MM-ddHH:mm:ss"));

                            // The timer is switched off for the whole round, so later ticks do not
                            // start another round while this one is still downloading.
                            t.Enabled = false;
                            expire_time = 0;
                            //下载数据
                            try
                            {
                                // Order within a round: new-format data, main data, wait data,
                                // feedback, replies, OA forms; pictures come last and run even
                                // when CompanyInfo has one element.
                                if (CompanyInfo.Length > 1)
                                {
                                    //1.尝试更新新数据
                                    if (LocalNewUpdateSQL != "")
                                        DownLoad_New();
                                    //如果启用，则下载数据，如果不启用则清空状态
                                    if ((LocalUpdateSQL_Status_Column=="" && LocalUpdateSQL !="" ) || (LocalUpdateSQL_Status_Column != "" && LocalUpdateSQL_Status_Value.Count > 0))
                                        DownLoad();

                                    // ImportData_WaitInfo builds parameters for every row but runs
                                    // SQL only when LocalUpdateWaitSQL is non-empty.
                                    if (LocalUpdateWaitSQL != "" || LocalUpdateWaitParm.Length > 0)
                                        DownLoad_WaitInfo();

                                    DownLoad_Message_Feedback_Info();
                                    DownLoad_Message_Reply_Info();

                                    //尝试下载OA表单数据
                                    DownLoad_OA();
                                }

                                //下载图片
                                if (downPicture_SavePath != "")
                                    DownLoad_Picture();
                            }
                            catch { }

                            t.Enabled = true;
                            WriteLog("再次启动时钟循环服务...");
                        }
                        else
                            expire_time++;
                    }
                }
                catch (Exception ex)
                {
                    // The outer catch also switches the timer back on, so a failure outside the
                    // download block does not leave rounds stopped.
                    t.Enabled = true;
                    WriteLog("时钟循环服务处理时失败:" + ex.Message);
                }
            }
        }

        //下载OA工程师处理数据
        public static void DownLoad_OA()
        {
            // Queries "Get_OA_Templet_NoDown_Query" once per configured OA table, passing its
            // column list, and imports each reply with that table's stored procedure. The inner
            // try lets a failure on one table be logged while the loop moves on to the next.
            try
            {
                if (CompanyInfo.Length <= 1)
                    return;

                // LocalOAParm stays null until an OA setting is seen, while LocalOAColumns starts
                // as an empty list, so this check keeps the loop from touching the null array.
                if (LocalOAColumns.Count == 0)
                    return;

                for(int i=0;i< LocalOAParm.Length;i++)
                {
                    // Tables with an empty name or an empty column list are skipped, while the
                    // index still lines up with LocalOAUpdate.
                    if(LocalOAParm[i]!="" && LocalOAColumns[i]!="")
                    {
                        WriteLog("31开始下载OA表单数据-" + LocalOAParm[i]);
                        //开始下载数据
                        Hashtable aHst = new Hashtable();
                        aHst.Add("companyid", CompanyInfo[0]);
                        aHst.Add("tablename", LocalOAParm[i]);
                        aHst.Add("columnnames", LocalOAColumns[i]);
                        aHst.Add("Linces", "zalvoto");
                        try
                        {
                            string postresult = "";
                            switch (PostType.ToUpper())
                            {
                                case "POST":
                                    postresult = WebserviceHelper.QueryPostWebService_String(webServiceUrl, "Get_OA_Templet_NoDown_Query", aHst, 30000);
                                    break;
                                case "GET":
                                    postresult = WebserviceHelper.QueryGetWebService_String(webServiceUrl, "Get_OA_Templet_NoDown_Query", aHst, 30000);
                                    break;
                                default:
                                    postresult = WebserviceHelper.QuerySoapWebService_String(webServiceUrl, "Get_OA_Templet_NoDown_Query", aHst, 30000);
                                    break;
                            }

                            if (postresult.IndexOf("Error") != 2)
                            {
                                DataSet dsdown = new DataSet();
                                try
                                {
                                    using (StringReader stream = new StringReader(postresult.Substring(2, postresult.Length - 4)))
                                    {
                                        XmlTextReader reader = new XmlTextReader(stream);
                                        reader.XmlResolver = null;
                                        reader.WhitespaceHandling = WhitespaceHandling.All;
                                        dsdown.ReadXml(reader);//使用DataSet的ReadXml方法读取XML输入流
                                        reader.Close();

                                        dsdown.Dispose();
                                    }
                                    // A reply that parses to no table makes Tables[0] throw; the
                                    // catch below logs the message together with the trimmed
                                    // reply.
                                    if (dsdown != null && dsdown.Tables[0].Rows.Count > 0)
                                    {
                                        WriteLog("32下载OA数据成功，准备导入" + dsdown.Tables[0].Rows.Count.ToString() + "条数据...");
                                        // LocalOAUpdate[i] is the stored procedure that
                                        // ImportData_OA runs for each row of this table.
                                        ImportData_OA(dsdown.Tables[0], LocalOAParm[i], LocalOAUpdate[i]);
                                    }
                                    else
                                        WriteLog("32下载数据成功，没有可导入的数据");
                                }
                                catch (Exception ex)
                                {
                                    WriteLog("03下载数据成功，加载数据到dst时失败:" + ex.Message + "@" + postresult.Substring(2, postresult.Length - 4));
                                }
                            }
                            else
                                WriteLog("33下载数据失败或没有可下载数据");
                        }
                        catch (Exception ex)
                        {
                            WriteLog("04下载数据失败:" + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("34下载数据时失败:" + ex.Message);
            }
        }

        //解析和处理OA下载数据
        private static void ImportData_OA(DataTable dt,  string tablename, string updatesql)
        {
            // For each row, every column becomes a string parameter named by its caption, plus a
            // 2048-character output "returnparm". updatesql runs as a stored procedure, and a
            // non-empty output is sent back through ImportData_OA_Accept. An exception stops the
            // remaining rows because the catch is outside the loop.
            try
            {
                if (CompanyInfo.Length > 1 && dt != null && dt.Rows.Count > 0)
                {
                    //如果是新数据或跳过标准的情况下则进入
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        {   //有更新语句
                            if (LocalDBType == "mssql")
                            {
                                List<SqlParameter> sqlList = new List<SqlParameter>();
                                for (int j = 0; j < dt.Columns.Count; j++)
                                {
                                    sqlList.Add(UtilDAL_MsSql.CreateParameter(dt.Columns[j].Caption, dt.Rows[i][dt.Columns[j].Caption].ToString()));
                                }
                                SqlParameter returnparm = UtilDAL_MsSql.CreateOutParameter("returnparm", SqlDbType.VarChar, 2048);
                                sqlList.Add(returnparm);

                                SqlHelper.ExecuteNonQuery(LocalDB, CommandType.StoredProcedure, updatesql, sqlList.ToArray());

                                // Rows whose procedure leaves the output empty are not reported to
                                // the server.
                                if (returnparm.Value.ToString() != "")
                                {
                                    ImportData_OA_Accept(tablename, returnparm.Value.ToString());
                                }
                            }
                            else
                            {
                                List<MySqlParameter> sqlList = new List<MySqlParameter>();
                                for (int j = 0; j < dt.Columns.Count; j++)
                                {
                                    sqlList.Add(UtilDAL.CreateParameter(dt.Columns[j].Caption, dt.Rows[i][dt.Columns[j].Caption].ToString()));
                                }
                                MySqlParameter returnparm = UtilDAL.CreateOutParameter("returnparm", SqlDbType.VarChar, 2048);
                                sqlList.Add(returnparm);

                                zalvoto_tools.MySqlHelper.ExecuteNonQuery(LocalDB, CommandType.StoredProcedure, updatesql, sqlList.ToArray());

                                if (returnparm.Value.ToString() != "")
                                {
                                    ImportData_OA_Accept(tablename, returnparm.Value.ToString());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("处理下载数据失败：" + ex.Message);
            }
        }

        //更新OA下载日志
        /// <summary>
        /// 返回下载参数，主要是主表的guid
        /// </summary>
        /// <param name="tablename">下载表</param>
        /// <param name="ids">返回id，用，分割</param>
        private static void ImportData_OA_Accept(string tablename, string ids)
        {
            // Posts table name and returned ids to "Set_OA_Templet_Down_Accept"; the reply is not
            // examined and exceptions are dropped, so a failed acknowledgement goes unnoticed
            // here.
            Hashtable aHst = new Hashtable();
            aHst.Add("companyid", CompanyInfo[0]);

            aHst.Add("tablename", tablename);
            aHst.Add("ids", ids);
            aHst.Add("Linces", "zalvoto");
            try
            {
                string postresult = "";
                switch (PostType.ToUpper())
                {
                    case "POST":
                        postresult = WebserviceHelper.QueryPostWebService_String(webServiceUrl, "Set_OA_Templet_Down_Accept", aHst, 30000);
                        break;
                    case "GET":
                        postresult = WebserviceHelper.QueryGetWebService_String(webServiceUrl, "Set_OA_Templet_Down_Accept", aHst, 30000);
                        break;
                    default:
                        postresult = WebserviceHelper.QuerySoapWebService_String(webServiceUrl, "Set_OA_Templet_Down_Accept", aHst, 30000);
                        break;
                }
            }
            catch (Exception)
            {
            }
        }


        //下载格式化日期数据
        public static void DownLoad_New()
        {
            // Requests "DownLoad_New" with app key, company id and hour 0, then hands the first
            // parsed table to ImportData_New.
            try
            {
                if (CompanyInfo.Length <= 1)
                    return;
                WriteLog("01开始下载解忧新增数据");
                //开始下载数据
                Hashtable aHst = new Hashtable();
                aHst.Add("appkey", AppKey);
                aHst.Add("companyid", CompanyInfo[0]);
                aHst.Add("hour", 0);
                aHst.Add("Linces", "zalvoto");
                try
                {
                    string postresult = "";
                    switch (PostType.ToUpper())
                    {
                        case "POST":
                            postresult = WebserviceHelper.QueryPostWebService_String(webServiceUrl, "DownLoad_New", aHst, 30000);
                            break;
                        case "GET":
                            postresult = WebserviceHelper.QueryGetWebService_String(webServiceUrl, "DownLoad_New", aHst, 30000);
                            break;
                        default:
                            postresult = WebserviceHelper.QuerySoapWebService_String(webServiceUrl, "DownLoad_New", aHst, 30000);
                            break;
                    }


                    if (postresult.IndexOf("Error") != 2)
                    {
                        DataSet dsdown = new DataSet();
                        try
                        {
                            using (StringReader stream = new StringReader(postresult.Substring(2, postresult.Length - 4)))
                            {
                                XmlTextReader reader = new XmlTextReader(stream);
                                reader.XmlResolver = null;
                                reader.WhitespaceHandling = WhitespaceHandling.All;
                                dsdown.ReadXml(reader);//使用DataSet的ReadXml方法读取XML输入流
                                reader.Close();

                                dsdown.Dispose();
                            }
                            // Tables[0] throws when the reply holds no table; the catch logs the
                            // trimmed reply with the error.
                            if (dsdown != null && dsdown.Tables[0].Rows.Count > 0)
                            {
                                WriteLog("02下载解忧新增数据成功，准备导入" + dsdown.Tables[0].Rows.Count.ToString() + "条数据...");
                                ImportData_New(dsdown.Tables[0]);
                            }
                            else
                                WriteLog("02下载解忧新增数据成功，没有可导入的数据");
                        }
                        catch (Exception ex)
                        {
                            WriteLog("03下载解忧新增数据成功，加载数据到dst时失败:" + ex.Message + "@" + postresult.Substring(2, postresult.Length - 4));
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteLog("04下载解忧新增数据失败:" + ex.Message);
                }
            }
            catch (Exception ex)
            {
                WriteLog("下载解忧新增数据时失败:" + ex.Message);
            }
        }
        
         //解析和处理新格式数据[db_name,USP_name,参数1,参数2,返回符]
        private static void ImportData_New(DataTable dt)
        {
            // Splits LocalNewUpdateSQL so that "proc_x|a,b" runs procedure proc_x with parameters
            // a and b, both read from the same-named columns of each row. A setting without '|'
            // makes element 1 throw, and a named column missing from the table throws; either ends
            // the loop in the catch below.
            try
            {
                if (CompanyInfo.Length > 1 && dt != null && dt.Rows.Count > 0)
                {
                    //如果是新数据或跳过标准的情况下则进入
                    string[] LocalNewUpdateSQL1 = LocalNewUpdateSQL.Split('|');
                    string[] LocalNewUpdateSQL2 = LocalNewUpdateSQL1[1].Split(',');
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        {   //有更新语句
                            if (LocalDBType == "mssql")
                            {
                                List<SqlParameter> sqlList = new List<SqlParameter>();
                                for (int j = 0; j < LocalNewUpdateSQL2.Length; j++)
                                {
                                    sqlList.Add(UtilDAL_MsSql.CreateParameter(LocalNewUpdateSQL2[j], dt.Rows[i][LocalNewUpdateSQL2[j]].ToString()));
                                }
                                // Output parameter filled by the procedure; a non-empty value is
                                // forwarded as ids to ImportData_New_Accept.
                                SqlParameter returnparm = UtilDAL_MsSql.CreateOutParameter("returnparm", SqlDbType.VarChar, 2048);
                                sqlList.Add(returnparm);

                                SqlHelper.ExecuteNonQuery(LocalDB, CommandType.StoredProcedure, LocalNewUpdateSQL1[0], sqlList.ToArray());

                                if (returnparm.Value.ToString() != "")
                                {
                                    ImportData_New_Accept(returnparm.Value.ToString());
                                }
                            }
                            else
                            {
                                List<MySqlParameter> sqlList = new List<MySqlParameter>();
                                for (int j = 0; j < LocalNewUpdateSQL2.Length; j++)
                                {
                                    sqlList.Add(UtilDAL.CreateParameter(LocalNewUpdateSQL2[j], dt.Rows[i][LocalNewUpdateSQL2[j]].ToString()));
                                }

                                MySqlParameter returnparm = UtilDAL.CreateOutParameter("returnparm", SqlDbType.VarChar, 2048);
                                sqlList.Add(returnparm);

                                zalvoto_tools.MySqlHelper.ExecuteNonQuery(LocalDB, CommandType.StoredProcedure, LocalNewUpdateSQL1[0], sqlList.ToArray());

                                if (returnparm.Value.ToString() != "")
                                {
                                    ImportData_New_Accept(returnparm.Value.ToString());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("处理下载数据失败：" + ex.Message);
            }
        }


        //通知服务器，下载完成
        private static void ImportData_New_Accept(string ids)
        {
            // Posts the ids to "Set_DownLoad_New_Accept"; the reply and any exception are ignored.
            Hashtable aHst = new Hashtable();
            aHst.Add("companyid", CompanyInfo[0]);
            aHst.Add("ids", ids);
            aHst.Add("Linces", "zalvoto");
            try
            {
                string postresult = "";
                switch (PostType.ToUpper())
                {
                    case "POST":
                        postresult = WebserviceHelper.QueryPostWebService_String(webServiceUrl, "Set_DownLoad_New_Accept", aHst, 30000);
                        break;
                    case "GET":
                        postresult = WebserviceHelper.QueryGetWebService_String(webServiceUrl, "Set_DownLoad_New_Accept", aHst, 30000);
                        break;
                    default:
                        postresult = WebserviceHelper.QuerySoapWebService_String(webServiceUrl, "Set_DownLoad_New_Accept", aHst, 30000);
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        //下载格式化日期数据
        public static void DownLoad()
        {
            // Requests "DownLoad" with app key, company id and hour 0; the first parsed table goes
            // to ImportData.
            try
            {
                if (CompanyInfo.Length <= 1)
                    return;
                WriteLog("01开始下载数据");
                //开始下载数据
                Hashtable aHst = new Hashtable();
                aHst.Add("appkey", AppKey);
                aHst.Add("companyid", CompanyInfo[0]);
                aHst.Add("hour", 0);
                aHst.Add("Linces", "zalvoto");
                try
                {
                    string postresult = "";
                    switch (PostType.ToUpper())
                    {
                        case "POST":
                            postresult = WebserviceHelper.QueryPostWebService_String(webServiceUrl, "DownLoad", aHst, 30000);
                            break;
                        case "GET":
                            postresult = WebserviceHelper.QueryGetWebService_String(webServiceUrl, "DownLoad", aHst, 30000);
                            break;
                        default:
                            postresult = WebserviceHelper.QuerySoapWebService_String(webServiceUrl, "DownLoad", aHst, 30000);
                            break;
                    }


                    if (postresult.IndexOf("Error") != 2)
                    {
                        DataSet dsdown = new DataSet();
                        try
                        {
                            using (StringReader stream = new StringReader(postresult.Substring(2, postresult.Length - 4)))
                            {
                                XmlTextReader reader = new XmlTextReader(stream);
                                reader.XmlResolver = null;
                                reader.WhitespaceHandling = WhitespaceHandling.All;
                                dsdown.ReadXml(reader);//使用DataSet的ReadXml方法读取XML输入流
                                reader.Close();

                                dsdown.Dispose();
                            }
                            if (dsdown != null && dsdown.Tables[0].Rows.Count > 0)
                            {
                                WriteLog("02下载数据成功，准备导入" + dsdown.Tables[0].Rows.Count.ToString() + "条数据...");
                                ImportData(dsdown.Tables[0]);
                            }
                            else
                                WriteLog("02下载数据成功，没有可导入的数据");
                        }
                        catch (Exception ex)
                        {
                            WriteLog("03下载数据成功，加载数据到dst时失败:" + ex.Message + "@" + postresult.Substring(2, postresult.Length - 4));
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteLog("04下载数据失败:" + ex.Message);
                }
            }
            catch (Exception ex)
            {
                WriteLog("下载数据时失败:" + ex.Message);
            }
        }

        //20190314下载工程师处理反馈数据
        public static void DownLoad_Message_Feedback_Info()
        {
            // Requests "DownLoad_MessageFeecback_Info", with the method name spelled as the
            // service takes it, and passes rows to ImportData_Message_Feedback_Info.
            try
            { 
                if (CompanyInfo.Length <= 1)
                    return;
                WriteLog("21开始下载工程师反馈数据");
                //开始下载数据
                Hashtable aHst = new Hashtable();
                aHst.Add("appkey", AppKey);
                aHst.Add("companyid", CompanyInfo[0]);
                aHst.Add("Linces", "zalvoto");
                try
                {
                    string postresult = "";
                    switch (PostType.ToUpper())
                    {
                        case "POST":
                            postresult = WebserviceHelper.QueryPostWebService_String(webServiceUrl, "DownLoad_MessageFeecback_Info", aHst, 30000);
                            break;
                        case "GET":
                            postresult = WebserviceHelper.QueryGetWebService_String(webServiceUrl, "DownLoad_MessageFeecback_Info", aHst, 30000);
                            break;
                        default:
                            postresult = WebserviceHelper.QuerySoapWebService_String(webServiceUrl, "DownLoad_MessageFeecback_Info", aHst, 30000);
                            break;
                    }


                    if (postresult.IndexOf("Error") != 2)
                    {
                        DataSet dsdown = new DataSet();
                        try
                        {
                            using (StringReader stream = new StringReader(postresult.Substring(2, postresult.Length - 4)))
                            {
                                XmlTextReader reader = new XmlTextReader(stream);
                                reader.XmlResolver = null;
                                reader.WhitespaceHandling = WhitespaceHandling.All;
                                dsdown.ReadXml(reader);//使用DataSet的ReadXml方法读取XML输入流
                                reader.Close();

                                dsdown.Dispose();
                            }
                            if (dsdown != null && dsdown.Tables[0].Rows.Count > 0)
                            {
                                WriteLog("22下载工程师反馈数据成功，准备导入" + dsdown.Tables[0].Rows.Count.ToString() + "条数据...");
                                ImportData_Message_Feedback_Info(dsdown.Tables[0]);
                            }
                            else
                                WriteLog("22下载工程师反馈数据成功，没有可导入的数据");
                        }
                        catch (Exception ex)
                        {
                            WriteLog("23下载工程师反馈数据成功，加载数据导dst时失败:" + ex.Message + "@" + postresult.Substring(2, postresult.Length - 4));
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteLog("24下载工程师反馈数据失败:" + ex.Message);
                }
            }
            catch (Exception ex)
            {
                WriteLog("下载工程师反馈数据失败：" + ex.Message);
            }
        }

        //解析和处理工程师反馈数据
        private static void ImportData_Message_Feedback_Info(DataTable dt)
        {
            // Always uses the SqlClient helper, whatever LocalDBType says. Each row must carry the
            // seven named columns, which are passed by name to proc_exec_app_message_feedback_add;
            // a missing column throws and stops the remaining rows.
            try
            {
                if (CompanyInfo.Length > 1 && dt != null && dt.Rows.Count > 0)
                {
                    //如果是新数据或跳过标准的情况下则进入

                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        {   //有更新语句

                            List<SqlParameter> sqlList = new List<SqlParameter>();
                            sqlList.Add(UtilDAL_MsSql.CreateParameter("record_table", dt.Rows[i]["record_table"].ToString()));
                            sqlList.Add(UtilDAL_MsSql.CreateParameter("record_number", dt.Rows[i]["record_number"].ToString()));
                            sqlList.Add(UtilDAL_MsSql.CreateParameter("info_num", dt.Rows[i]["info_num"].ToString()));
                            sqlList.Add(UtilDAL_MsSql.CreateParameter("subid", dt.Rows[i]["subid"].ToString()));
                            sqlList.Add(UtilDAL_MsSql.CreateParameter("feedback_person", dt.Rows[i]["feedback_person"].ToString()));
                            sqlList.Add(UtilDAL_MsSql.CreateParameter("feedback_content", dt.Rows[i]["feedback_content"].ToString()));
                            sqlList.Add(UtilDAL_MsSql.CreateParameter("feedback_type", dt.Rows[i]["feedback_type"].ToString()));


                            SqlHelper.ExecuteNonQuery(LocalDB, CommandType.Text, "execute proc_exec_app_message_feedback_add"
                                + "  @record_table,@record_number,@info_num,@subid,@feedback_person,@feedback_content,@feedback_type"
                                + "", sqlList.ToArray());

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("处理工程师反馈数据失败：" + ex.Message);
            }
        }

        //20190314下载工程师回复数据
        public static void DownLoad_Message_Reply_Info()
        {
            // Same flow as the feedback download, but against "DownLoad_MessageReply_Info" and
            // ImportData_Message_Reply_Info.
            try
            { 
                if (CompanyInfo.Length <= 1)
                    return;
                WriteLog("21开始下载工程师反馈数据");
                //开始下载数据
                Hashtable aHst = new Hashtable();
                aHst.Add("appkey", AppKey);
                aHst.Add("companyid", CompanyInfo[0]);
                aHst.Add("Linces", "zalvoto");
                try
                {
                    string postresult = "";
                    switch (PostType.ToUpper())
                    {
                        case "POST":
                            postresult = WebserviceHelper.QueryPostWebService_String(webServiceUrl, "DownLoad_MessageReply_Info", aHst, 30000);
                            break;
                        case "GET":
                            postresult = WebserviceHelper.QueryGetWebService_String(webServiceUrl, "DownLoad_MessageReply_Info", aHst, 30000);
                            break;
                        default:
                            postresult = WebserviceHelper.QuerySoapWebService_String(webServiceUrl, "DownLoad_MessageReply_Info", aHst, 30000);
                            break;
                    }


                    if (postresult.IndexOf("Error") != 2)
                    {
                        DataSet dsdown = new DataSet();
                        try
                        {
                            using (StringReader stream = new StringReader(postresult.Substring(2, postresult.Length - 4)))
                            {
                                XmlTextReader reader = new XmlTextReader(stream);
                                reader.XmlResolver = null;
                                reader.WhitespaceHandling = WhitespaceHandling.All;
                                dsdown.ReadXml(reader);//使用DataSet的ReadXml方法读取XML输入流
                                reader.Close();

                                dsdown.Dispose();
                            }
                            if (dsdown != null && dsdown.Tables[0].Rows.Count > 0)
                            {
                                WriteLog("22下载工程师回复数据成功，准备导入" + dsdown.Tables[0].Rows.Count.ToString() + "条数据...");
                                ImportData_Message_Reply_Info(dsdown.Tables[0]);
                            }
                            else
                                WriteLog("22下载工程师回复数据成功，没有可导入的数据");
                        }
                        catch (Exception ex)
                        {
                            WriteLog("23下载工程师回复数据成功，加载数据导dst时失败:" + ex.Message + "@" + postresult.Substring(2, postresult.Length - 4));
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteLog("24下载工程师反馈数据失败:" + ex.Message);
                }
            }
            catch (Exception ex)
            {
                WriteLog("下载工程师回复数据失败：" + ex.Message);
            }
        }

        //解析和处理工程师回复数据
        private static void ImportData_Message_Reply_Info(DataTable dt)
        {
            // Same pattern as the feedback import, with the reply_person, reply_content and
            // reply_node columns passed to proc_exec_app_message_reply_add through SqlClient.
            try
            {
                if (CompanyInfo.Length > 1 && dt != null && dt.Rows.Count > 0)
                {
                    //如果是新数据或跳过标准的情况下则进入

                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        {   //有更新语句

                            List<SqlParameter> sqlList = new List<SqlParameter>();
                            sqlList.Add(UtilDAL_MsSql.CreateParameter("record_table", dt.Rows[i]["record_table"].ToString()));
                            sqlList.Add(UtilDAL_MsSql.CreateParameter("record_number", dt.Rows[i]["record_number"].ToString()));
                            sqlList.Add(UtilDAL_MsSql.CreateParameter("info_num", dt.Rows[i]["info_num"].ToString()));
                            sqlList.Add(UtilDAL_MsSql.CreateParameter("subid", dt.Rows[i]["subid"].ToString()));
                            sqlList.Add(UtilDAL_MsSql.CreateParameter("reply_person", dt.Rows[i]["reply_person"].ToString()));
                            sqlList.Add(UtilDAL_MsSql.CreateParameter("reply_content", dt.Rows[i]["reply_content"].ToString()));
                            sqlList.Add(UtilDAL_MsSql.CreateParameter("reply_node", dt.Rows[i]["reply_node"].ToString()));


                            SqlHelper.ExecuteNonQuery(LocalDB, CommandType.Text, "execute proc_exec_app_message_reply_add"
                                + " @record_table,@record_number,@info_num,@subid,@reply_person,@reply_content,@reply_node"
                                + "", sqlList.ToArray());

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("处理工程师回复数据失败：" + ex.Message);
            }
        }

        //下载遗留数据
        public static void DownLoad_WaitInfo()
        {
            // Requests "DownLoad_WaitInfo" and hands the first parsed table to
            // ImportData_WaitInfo.
            try
            {
                if (CompanyInfo.Length <= 1)
                    return;
                WriteLog("11开始下载遗留数据");
                //开始下载数据
                Hashtable aHst = new Hashtable();
                aHst.Add("appkey", AppKey);
                aHst.Add("companyid", CompanyInfo[0]);
                aHst.Add("Linces", "zalvoto");
                try
                {
                    string postresult = "";
                    switch (PostType.ToUpper())
                    {
                        case "POST":
                            postresult = WebserviceHelper.QueryPostWebService_String(webServiceUrl, "DownLoad_WaitInfo", aHst, 30000);
                            break;
                        case "GET":
                            postresult = WebserviceHelper.QueryGetWebService_String(webServiceUrl, "DownLoad_WaitInfo", aHst, 30000);
                            break;
                        default:
                            postresult = WebserviceHelper.QuerySoapWebService_String(webServiceUrl, "DownLoad_WaitInfo", aHst, 30000);
                            break;
                    }


                    if (postresult.IndexOf("Error") != 2)
                    {
                        DataSet dsdown = new DataSet();
                        try
                        {
                            using (StringReader stream = new StringReader(postresult.Substring(2, postresult.Length - 4)))
                            {
                                XmlTextReader reader = new XmlTextReader(stream);
                                reader.XmlResolver = null;
                                reader.WhitespaceHandling = WhitespaceHandling.All;
                                dsdown.ReadXml(reader);//使用DataSet的ReadXml方法读取XML输入流
                                reader.Close();

                                dsdown.Dispose();
                            }
                            if (dsdown != null && dsdown.Tables[0].Rows.Count > 0)
                            {
                                WriteLog("12下载遗留数据成功，准备导入" + dsdown.Tables[0].Rows.Count.ToString() + "条数据...");
                                ImportData_WaitInfo(dsdown.Tables[0]);
                            }
                            else
                                WriteLog("12下载遗留数据成功，没有可导入的数据");
                        }
                        catch (Exception ex)
                        {
                            WriteLog("13下载遗留数据成功，加载数据导dst时失败:" + ex.Message + "@" + postresult.Substring(2, postresult.Length - 4));
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteLog("14下载遗留数据失败:" + ex.Message);
                }
            }
            catch (Exception ex)
            {
                WriteLog("下载遗留数据失败：" + ex.Message);
            }
        }

        //解析和处理下载数据
        private static void ImportData(DataTable dt)
        {
            // For each row it picks a statement, builds parameters from LocalUpdateParm
            // (translating values through the replace lookup strings), replaces "#wxfzr#" and runs
            // each '|'-separated statement. Rows without a statement are only logged. An exception
            // anywhere stops the remaining rows because the catch is outside the loop.
            try
            {
                if (CompanyInfo.Length > 1 && dt != null && dt.Rows.Count > 0)
                {
                    string LocalTransBody = "";   //转换内容
                    string transactions_subid = ""; //子编号

                    string content = "";

                    int Index = 0;
                    string Status = "";

                    //如果是新数据或跳过标准的情况下则进入
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // Status and transactions_subid are cleared per row so one row's choice is
                        // never reused for the next.
                        Status = "";
                        transactions_subid = "";
                        {   //有更新语句

                            if (LocalUpdateSQL_Status_Column != "")
                            {
                                //计算当前状态
                                Index = LocalUpdateSQL_Status_Name.IndexOf(dt.Rows[i][LocalUpdateSQL_Status_Column].ToString());
                                if (Index != -1)
                                    Status = LocalUpdateSQL_Status_Value[Index];
                            }
                            else
                            {
                                Status = LocalUpdateSQL;
                            }

                            if (Status != "")
                            {
                                if (LocalDBType == "mssql")
                                {
                                    List<SqlParameter> sqlList_mssql = new List<SqlParameter>();
                                    for (int j = 0; j < LocalUpdateParm.Length; j++)
                                    {
                                        LocalTransBody = "";
                                        // A parameter listed in LocalReplaceColumn has its value
                                        // translated; Index is later reused for the search inside
                                        // the lookup string.
                                        Index = LocalReplaceColumn.IndexOf(LocalUpdateParm[j]);
                                        if (Index >= 0)
                                        {
                                            string replaceTable = LocalReplaceColumn_Table[Index];
                                            // A comma-separated value is translated piece by
                                            // piece: with lookup "1:A|2:B|", value "2,1" becomes
                                            // "B,A," with a trailing comma, and pieces that are
                                            // empty or not found are dropped.
                                            if (dt.Rows[i][LocalUpdateParm[j]].ToString().IndexOf(",") >= 0)
                                            {
                                                string[] dtStr = dt.Rows[i][LocalUpdateParm[j]].ToString().Split(',');
                                                for (int k = 0; k < dtStr.Length; k++)
                                                {
                                                    if (dtStr[k] != "")
                                                    {
                                                        content = dtStr[k] + ":";
                                                        // Both sides get a leading '|' so key "1:" cannot
                                                        // match inside "11:"; the resulting index is where
                                                        // the key starts in replaceTable. Searching "|2:" in
                                                        // "|1:A|2:B|" gives 4, the position of "2:" in
                                                        // "1:A|2:B|".
                                                        Index = ("|" + replaceTable).IndexOf("|" + content);
                                                        if (Index >= 0)
                                                        {

                                                            // Takes the text between "key:" and the next '|':
                                                            // from index 6 up to the '|' at 7 gives "B". The
                                                            // last entry must end with '|', or IndexOf returns
                                                            // -1, the length goes negative and Substring throws.
                                                            LocalTransBody = LocalTransBody + replaceTable.Substring(Index + content.Length, (replaceTable.IndexOf('|', Index) - Index - content.Length)) + ",";
                                                            // Only the first translated value of the
                                                            // "engineerid" parameter is kept, even when several
                                                            // comma pieces match.
                                                            if (transactions_subid == "" && LocalUpdateParm[j] == "engineerid")
                                                                transactions_subid = replaceTable.Substring(Index + content.Length, (replaceTable.IndexOf('|', Index) - Index - content.Length));
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                content = dt.Rows[i][LocalUpdateParm[j]].ToString() + ":";
                                                Index = ("|" + replaceTable).IndexOf("|" + content);
                                                if (Index >= 0)
                                                {
                                                    // A single value replaces LocalTransBody outright,
                                                    // with no trailing comma, unlike the comma branch.
                                                    LocalTransBody = replaceTable.Substring(Index + content.Length, (replaceTable.IndexOf('|', Index) - Index - content.Length));
                                                    if (transactions_subid == "" && LocalUpdateParm[j] == "engineerid")
                                                        transactions_subid = replaceTable.Substring(Index + content.Length, (replaceTable.IndexOf('|', Index) - Index - content.Length));
                                                }
                                            }
                                        }

                                        // When nothing was translated, including when no piece
                                        // matched, the raw row value is passed unchanged.
                                        if (LocalTransBody != "")
                                            sqlList_mssql.Add(UtilDAL_MsSql.CreateParameter(LocalUpdateParm[j], LocalTransBody));
                                        else
                                            sqlList_mssql.Add(UtilDAL_MsSql.CreateParameter(LocalUpdateParm[j], dt.Rows[i][LocalUpdateParm[j]].ToString()));
                                    }

                                    // Logs the statement before "#wxfzr#" is substituted, so the
                                    // log shows the configured text.
                                    WriteLog(Status);
                                    Status = Status.Replace("#wxfzr#", transactions_subid);  //替换分配顺序

                                    // Each '|'-separated statement runs separately, all with the
                                    // same parameter array, so every statement can refer to any of
                                    // the named parameters.
                                    if (Status.IndexOf('|') >= 0)
                                    {
                                        string[] Status_lists = Status.Split('|');
                                        for (int q = 0; q < Status_lists.Length; q++)
                                        {
                                            SqlHelper.ExecuteNonQuery(LocalDB, CommandType.Text, Status_lists[q], sqlList_mssql.ToArray());
                                        }
                                    }
                                    else
                                    {
                                        SqlHelper.ExecuteNonQuery(LocalDB, CommandType.Text, Status, sqlList_mssql.ToArray());
                                    }
                                }
                                else
                                {
                                    // MySQL branch; the parameter building and statement splitting
                                    // match the SqlClient branch step for step.
                                    List<MySqlParameter> sqlList_mysql = new List<MySqlParameter>();
                                    for (int j = 0; j < LocalUpdateParm.Length; j++)
                                    {
                                        LocalTransBody = "";
                                        Index = LocalReplaceColumn.IndexOf(LocalUpdateParm[j]);
                                        if (Index >= 0)
                                        {
                                            string replaceTable = LocalReplaceColumn_Table[Index];
                                            if (dt.Rows[i][LocalUpdateParm[j]].ToString().IndexOf(",") >= 0)
                                            {
                                                string[] dtStr = dt.Rows[i][LocalUpdateParm[j]].ToString().Split(',');
                                                for (int k = 0; k < dtStr.Length; k++)
                                                {
                                                    if (dtStr[k] != "")
                                                    {
                                                        content = dtStr[k] + ":";
                                                        Index = ("|" + replaceTable).IndexOf("|" + content);
                                                        if (Index >= 0)
                                                        {
                                                            LocalTransBody = LocalTransBody + replaceTable.Substring(Index + content.Length, (replaceTable.IndexOf('|', Index) - Index - content.Length)) + ",";
                                                            if (transactions_subid == "" && LocalUpdateParm[j] == "engineerid")
                                                                transactions_subid = replaceTable.Substring(Index + content.Length, (replaceTable.IndexOf('|', Index) - Index - content.Length));
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                content = dt.Rows[i][LocalUpdateParm[j]].ToString() + ":";
                                                Index = ("|" + replaceTable).IndexOf("|" + content);
                                                if (Index >= 0)
                                                {
                                                    LocalTransBody = replaceTable.Substring(Index + content.Length, (replaceTable.IndexOf('|', Index) - Index - content.Length));
                                                    if (transactions_subid == "" && LocalUpdateParm[j] == "engineerid")
                                                        transactions_subid = replaceTable.Substring(Index + content.Length, (replaceTable.IndexOf('|', Index) - Index - content.Length));
                                                }
                                            }
                                        }

                                        if (LocalTransBody != "")
                                            sqlList_mysql.Add(UtilDAL.CreateParameter(LocalUpdateParm[j], LocalTransBody));
                                        else
                                            sqlList_mysql.Add(UtilDAL.CreateParameter(LocalUpdateParm[j], dt.Rows[i][LocalUpdateParm[j]].ToString()));
                                    }

                                    WriteLog(Status);
                                    Status = Status.Replace("#wxfzr#", transactions_subid);  //替换分配顺序

                                    if (Status.IndexOf('|') >= 0)
                                    {
                                        string[] Status_lists = Status.Split('|');
                                        for (int q = 0; q < Status_lists.Length; q++)
                                        {
                                            zalvoto_tools.MySqlHelper.ExecuteNonQuery(LocalDB, CommandType.Text, Status_lists[q], sqlList_mysql.ToArray());
                                        }
                                    }
                                    else
                                    {
                                        zalvoto_tools.MySqlHelper.ExecuteNonQuery(LocalDB, CommandType.Text, Status, sqlList_mysql.ToArray());
                                    }
                                }
                            }
                            else
                            {   //没有更新语句
                                // No statement matched, so nothing is written; the values of all
                                // update parameters are joined with ':' for the log, for example
                                // "9-NO-5:7:" for status 9 and values 5 and 7.
                                string ids = "";
                                for (int j = 0; j < LocalUpdateParm.Length; j++)
                                {
                                    ids = ids + dt.Rows[i][LocalUpdateParm[j]].ToString() + ":";
                                }

                                Index = LocalUpdateSQL_Status_Name.IndexOf(dt.Rows[i][LocalUpdateSQL_Status_Column].ToString());
                                if (Index != -1)
                                    WriteLog(dt.Rows[i][LocalUpdateSQL_Status_Column].ToString() + "-" + LocalUpdateSQL_Status_Name[Index] + "-" + ids);
                                else
                                {
                                    if (LocalUpdateSQL_Status_Column != "")
                                        WriteLog(dt.Rows[i][LocalUpdateSQL_Status_Column].ToString() + "-NO-" + ids);
                                    else
                                        WriteLog("NO-NO-" + ids);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("处理下载数据失败：" + ex.Message);
            }
        }

        //解析和处理遗留数据
        private static void ImportData_WaitInfo(DataTable dt)
        {
            // Same translation and "#wxfzr#" substitution as ImportData, but driven by the wait
            // lists and always using LocalUpdateWaitSQL, with no status selection. Parameters are
            // built for each row even when the statement is empty; then nothing runs.
            try
            {
                if (CompanyInfo.Length > 1 && dt != null && dt.Rows.Count > 0)
                {
                    string LocalTransBody = "";   //转换内容
                    string transactions_subid = ""; //子编号

                    string content = "";
                    string Status = "";

                    int Index = 0;

                    //如果是新数据或跳过标准的情况下则进入
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // Cleared per row so an engineerid found in one row is not carried into
                        // the next.
                        transactions_subid = "";

                        //有更新语句
                        if (LocalDBType == "mssql")
                        {
                            List<SqlParameter> sqlList_mssql = new List<SqlParameter>();
                            for (int j = 0; j < LocalUpdateWaitParm.Length; j++)
                            {
                                LocalTransBody = "";
                                Index = LocalReplaceWaitColumn.IndexOf(LocalUpdateWaitParm[j]);
                                if (Index >= 0)
                                {
                                    string replaceTable = LocalReplaceWaitColumn_Table[Index];
                                    if (dt.Rows[i][LocalUpdateWaitParm[j]].ToString().IndexOf(",") >= 0)
                                    {
                                        string[] dtStr = dt.Rows[i][LocalUpdateWaitParm[j]].ToString().Split(',');
                                        for (int k = 0; k < dtStr.Length; k++)
                                        {
                                            if (dtStr[k] != "")
                                            {
                                                content = dtStr[k] + ":";
                                                // Leading '|' on both sides gives a whole-key match;
                                                // the index found is where the key starts in
                                                // replaceTable.
                                                Index = ("|" + replaceTable).IndexOf("|" + content);
                                                if (Index >= 0)
                                                {

                                                    LocalTransBody = LocalTransBody + replaceTable.Substring(Index + content.Length, (replaceTable.IndexOf('|', Index) - Index - content.Length)) + ",";
                                                    if (transactions_subid == "" && LocalUpdateWaitParm[j] == "engineerid")
                                                        transactions_subid = replaceTable.Substring(Index + content.Length, (replaceTable.IndexOf('|', Index) - Index - content.Length));
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        content = dt.Rows[i][LocalUpdateWaitParm[j]].ToString() + ":";
                                        Index = ("|" + replaceTable).IndexOf("|" + content);
                                        if (Index >= 0)
                                        {
                                            LocalTransBody = replaceTable.Substring(Index + content.Length, (replaceTable.IndexOf('|', Index) - Index - content.Length));
                                            if (transactions_subid == "" && LocalUpdateWaitParm[j] == "engineerid")
                                                transactions_subid = replaceTable.Substring(Index + content.Length, (replaceTable.IndexOf('|', Index) - Index - content.Length));
                                        }
                                    }
                                }

                                if (LocalTransBody != "")
                                    sqlList_mssql.Add(UtilDAL_MsSql.CreateParameter(LocalUpdateWaitParm[j], LocalTransBody));
                                else
                                    sqlList_mssql.Add(UtilDAL_MsSql.CreateParameter(LocalUpdateWaitParm[j], dt.Rows[i][LocalUpdateWaitParm[j]].ToString()));
                            }
                            if (LocalUpdateWaitSQL != "")
                            {
                                WriteLog(LocalUpdateWaitSQL);
                                // Each row gets its own copy of the statement with its own
                                // transactions_subid, while LocalUpdateWaitSQL itself is left
                                // unchanged.
                                Status = LocalUpdateWaitSQL.Replace("#wxfzr#", transactions_subid);  //替换分配顺序

                                if (Status.IndexOf('|') >= 0)
                                {
                                    string[] Status_lists = Status.Split('|');
                                    for (int q = 0; q < Status_lists.Length; q++)
                                    {
                                        SqlHelper.ExecuteNonQuery(LocalDB, CommandType.Text, Status_lists[q], sqlList_mssql.ToArray());
                                    }
                                }
                                else
                                {
                                    SqlHelper.ExecuteNonQuery(LocalDB, CommandType.Text, Status, sqlList_mssql.ToArray());
                                }
                            }
                        }
                        else
                        {
                            List<MySqlParameter> sqlList_mysql = new List<MySqlParameter>();
                            for (int j = 0; j < LocalUpdateWaitParm.Length; j++)
                            {
                                LocalTransBody = "";
                                Index = LocalReplaceWaitColumn.IndexOf(LocalUpdateWaitParm[j]);
                                if (Index >= 0)
                                {
                                    string replaceTable = LocalReplaceWaitColumn_Table[Index];
                                    if (dt.Rows[i][LocalUpdateWaitParm[j]].ToString().IndexOf(",") >= 0)
                                    {
                                        string[] dtStr = dt.Rows[i][LocalUpdateWaitParm[j]].ToString().Split(',');
                                        for (int k = 0; k < dtStr.Length; k++)
                                        {
                                            if (dtStr[k] != "")
                                            {
                                                content = dtStr[k] + ":";
                                                Index = ("|" + replaceTable).IndexOf("|" + content);
                                                if (Index >= 0)
                                                {
                                                    LocalTransBody = LocalTransBody + replaceTable.Substring(Index + content.Length, (replaceTable.IndexOf('|', Index) - Index - content.Length)) + ",";
                                                    if (transactions_subid == "" && LocalUpdateWaitParm[j] == "engineerid")
                                                        transactions_subid = replaceTable.Substring(Index + content.Length, (replaceTable.IndexOf('|', Index) - Index - content.Length));
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        content = dt.Rows[i][LocalUpdateWaitParm[j]].ToString() + ":";
                                        Index = ("|" + replaceTable).IndexOf("|" + content);
                                        if (Index >= 0)
                                        {
                                            LocalTransBody = replaceTable.Substring(Index + content.Length, (replaceTable.IndexOf('|', Index) - Index - content.Length));
                                            if (transactions_subid == "" && LocalUpdateWaitParm[j] == "engineerid")
                                                transactions_subid = replaceTable.Substring(Index + content.Length, (replaceTable.IndexOf('|', Index) - Index - content.Length));
                                        }
                                    }
                                }

                                if (LocalTransBody != "")
                                    sqlList_mysql.Add(UtilDAL.CreateParameter(LocalUpdateWaitParm[j], LocalTransBody));
                                else
                                    sqlList_mysql.Add(UtilDAL.CreateParameter(LocalUpdateWaitParm[j], dt.Rows[i][LocalUpdateWaitParm[j]].ToString()));
                            }

                            if (LocalUpdateWaitSQL != "")
                            {
                                WriteLog(LocalUpdateWaitSQL);
                                Status = LocalUpdateWaitSQL.Replace("#wxfzr#", transactions_subid);  //替换分配顺序

                                if (Status.IndexOf('|') >= 0)
                                {
                                    string[] Status_lists = Status.Split('|');
                                    for (int q = 0; q < Status_lists.Length; q++)
                                    {
                                        zalvoto_tools.MySqlHelper.ExecuteNonQuery(LocalDB, CommandType.Text, Status_lists[q], sqlList_mysql.ToArray());
                                    }
                                }
                                else
                                {
                                    zalvoto_tools.MySqlHelper.ExecuteNonQuery(LocalDB, CommandType.Text, Status, sqlList_mysql.ToArray());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("处理遗留数据失败：" + ex.Message);
            }
        }


        //下载图片信息
        public static void DownLoad_Picture()
        {
            // Requests "downLoad_Picture_Base64" with empty info_num and subid and passes the rows
            // to ImportData_Picture; a reply with no rows is not logged.
            try
            {
                if (CompanyInfo.Length <= 1)
                    return;

                WriteLog("05开始下载图片信息");
                //开始下载数据        
                Hashtable aHst = new Hashtable();
                aHst.Add("companyid", CompanyInfo[0]);
                aHst.Add("info_num", "");
                aHst.Add("subid", "");
                aHst.Add("Linces", "zalvoto");
                try
                {
                    string postresult = "";
                    switch (PostType.ToUpper())
                    {
                        case "POST":
                            postresult = WebserviceHelper.QueryPostWebService_String(webServiceUrl, "downLoad_Picture_Base64", aHst, 30000);
                            break;
                        case "GET":
                            postresult = WebserviceHelper.QueryGetWebService_String(webServiceUrl, "downLoad_Picture_Base64", aHst, 30000);
                            break;
                        default:
                            postresult = WebserviceHelper.QuerySoapWebService_String(webServiceUrl, "downLoad_Picture_Base64", aHst, 30000);
                            break;
                    }

                    if (postresult.IndexOf("Error") != 2)
                    {
                        DataSet dsdown = new DataSet();
                        try
                        {
                            using (StringReader stream = new StringReader(postresult.Substring(2, postresult.Length - 4)))
                            {
                                XmlTextReader reader = new XmlTextReader(stream);
                                reader.XmlResolver = null;
                                reader.WhitespaceHandling = WhitespaceHandling.All;
                                dsdown.ReadXml(reader);//使用DataSet的ReadXml方法读取XML输入流
                                reader.Close();

                                dsdown.Dispose();
                            }
                            // Tables[0] throws on an empty parse, and the catch logs the whole
                            // untrimmed reply.
                            if (dsdown != null && dsdown.Tables[0].Rows.Count > 0)
                            {
                                WriteLog("06图片信息下载成功，准备写入" + dsdown.Tables[0].Rows.Count.ToString() + "条数据...");
                                ImportData_Picture(dsdown.Tables[0]);
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteLog("06图片下载成功，加载到DST时失败:" + ex.Message + postresult);
                        }
                    }

                }
                catch (Exception ex)
                {
                    WriteLog("07图片下载失败：" + ex.Message);
                }
            }
            catch (Exception ex)
            {
                WriteLog("下载图片数据失败：" + ex.Message);
            }
        }



         //解析并且写入本地图片信息
        private static void ImportData_Picture(DataTable dt)
        {
            // Constants passed on every row to proc_exec_files_add; tagstring also forms the
            // "@def" value as "DEF" plus tagstring.
            string tagstring = "WXJL";
            string tbname = "da_wxjl";
            string colname = "pgdh";

            string extension = "";

            string accessstring = "";   //用户最后返回的字段
            // ExecuteNonQuery returns -1 when the procedure reports no row count; such rows are
            // left out of the acknowledgement list.
            int returnvalue = 0;

            try
            {
                if (CompanyInfo.Length > 1 && dt != null && dt.Rows.Count > 0)
                {
                        bool downLoadOK = false;
                    // Each row has its own try, so a failed download or insert is logged and the
                    // loop moves on to the next picture.
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        try
                        {
                            downLoadOK = false;
                            // The name's extension, compared in lower case, picks the upper-case
                            // value stored in the database. Names ending in anything other than
                            // .jpg, .bmp, .gif or .png are never downloaded and fall through to
                            // the failure log.
                            if (dt.Rows[i]["name"].ToString().ToLower().EndsWith(".jpg"))
                            {
                                // The download URL is a fixed host plus the lower-cased "pass"
                                // value, and the file is saved under the lower-cased name, so two
                                // names differing only in case write to the same path.
                                downLoadOK = DownUrlPic("http://service.example/" + dt.Rows[i]["pass"].ToString().ToLower(), downPicture_SavePath + dt.Rows[i]["name"].ToString().ToLower());
                                extension = ".JPG";
                            }
                            if (dt.Rows[i]["name"].ToString().ToLower().EndsWith(".bmp"))
                            {
                                downLoadOK = DownUrlPic("http://service.example/" + dt.Rows[i]["pass"].ToString().ToLower(), downPicture_SavePath + dt.Rows[i]["name"].ToString().ToLower());
                                extension = ".BMP";
                            }
                            if (dt.Rows[i]["name"].ToString().ToLower().EndsWith(".gif"))
                            {
                                downLoadOK = DownUrlPic("http://service.example/" + dt.Rows[i]["pass"].ToString().ToLower(), downPicture_SavePath + dt.Rows[i]["name"].ToString().ToLower());
                                extension = ".GIF";
                            }
                            if (dt.Rows[i]["name"].ToString().ToLower().EndsWith(".png"))
                            {
                                downLoadOK = DownUrlPic("http://service.example/" + dt.Rows[i]["pass"].ToString().ToLower(), downPicture_SavePath + dt.Rows[i]["name"].ToString().ToLower());
                                extension = ".PNG";
                            }

                            
                            //写入到数据库
                            if (downLoadOK)
                            {
                                // The file record is written through SqlClient whatever
                                // LocalDBType says, and it is linked to the row's record_number
                                // via the fixed table and column names.
                                returnvalue = SqlHelper.ExecuteNonQuery(LocalDB, CommandType.StoredProcedure, "proc_exec_files_add",
                                new SqlParameter("@filetype", dt.Rows[i]["type"].ToString()),
                                new SqlParameter("@def", "DEF" + tagstring),
                                new SqlParameter("@title", "解忧下载图片"),
                                new SqlParameter("@filename", dt.Rows[i]["name"].ToString()),
                                   new SqlParameter("@extension", extension),
                                   new SqlParameter("@bz", "解忧手机上传：" + dt.Rows[i]["description"].ToString()),
                                   new SqlParameter("@djry", dt.Rows[i]["upload_personnel"].ToString()),
                                   new SqlParameter("@tbname", tbname),
                                   new SqlParameter("@tbcol", colname),
                                   new SqlParameter("@tbvalue", dt.Rows[i]["record_number"].ToString()),
                                   new SqlParameter("@explore", tagstring));

                                // Builds "info_num@subid," per stored picture, for example "A1@3,"
                                // for info_num A1 and subid 3.
                                if (returnvalue != -1)
                                    accessstring = accessstring + dt.Rows[i]["info_num"].ToString() + "@" + dt.Rows[i]["subid"] + ",";
                            }
                            else
                            {
                                WriteLog("07下载URL图片失败：" + dt.Rows[i]["name"].ToString().ToLower());
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteLog("06写入图片到本地服务器时发生错误：" + ex.Message + downPicture_SavePath + dt.Rows[i]["name"].ToString().Trim() + " " + dt.Rows[i]["record_number"].ToString());
                        }

                     }


                    // The acknowledgement goes out only when at least one picture was stored; its
                    // reply is not examined.
                    if (accessstring != "")
                    {
                        //写入JYPTsubidRordercode
                        Hashtable paramHst = new Hashtable();
                        paramHst.Add("objparam", accessstring);
                        paramHst.Add("Linces", "zalvoto");

                        try
                        {
                            string postresult = "";
                            switch (PostType.ToUpper())
                            {
                                case "POST":
                                    postresult = WebserviceHelper.QueryPostWebService_String(webServiceUrl, "downLoad_Picture_Accept", paramHst, 30000);
                                    break;
                                case "GET":
                                    postresult = WebserviceHelper.QueryGetWebService_String(webServiceUrl, "downLoad_Picture_Accept", paramHst, 30000);
                                    break;
                                default:
                                    postresult = WebserviceHelper.QuerySoapWebService_String(webServiceUrl, "downLoad_Picture_Accept", paramHst, 30000);
                                    break;
                            }

                        }
                        catch (Exception ex)
                        {
                            WriteLog("回写图片下载信息到服务器是发生错误:" + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("处理图片数据失败：" + ex.Message);
            }
        }

        //下载网络图片，URL
        static public bool DownUrlPic(string PicSourceUrl, string filePath)
        {
            // The request and the file are opened before the try, so a failed request or an
            // unwritable path throws to the caller instead of returning false. Only errors while
            // copying return false. FileMode.Create overwrites an existing file of the same name.
            WebRequest webRequest = WebRequest.Create(PicSourceUrl);
            WebResponse webResponse = webRequest.GetResponse();
            Stream st = webResponse.GetResponseStream();

            FileStream stream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
            Byte[] pReadByte = new Byte[512];
            int r = 0;
            try
            {
                // Copies the response in 512-byte chunks until Read returns 0, which marks the end
                // of the stream.
                while ((r = st.Read(pReadByte, 0, pReadByte.Length)) > 0)
                {
                    stream.Write(pReadByte, 0, r);
                }

                stream.Close();
                stream.Dispose();

                st.Close();
                st.Dispose();
                webResponse.Close();
            }
            catch(Exception)
            {
                return false;
            }
            finally
            {
                // Closes the file, stream and response on both paths; after a successful copy
                // these repeat the closes already done in the try block.
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                }
                if (st != null)
                {
                    st.Close();
                    st.Dispose();
                }
                if (webResponse != null)
                {
                    webResponse.Close();
                }
            }
            return true;
        }

        /// <summary>
        /// 写入日志信息
        /// </summary>
        /// <param name="str"></param>
        public static void WriteLog(string str)
        {
            // Output depends on writeLogs, which stays false until start_run reads the INI file,
            // so messages from before then are dropped.
            if (writeLogs)
            {
                FileLogs.WriteLog(TSourceName, str);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Standard designer disposal: the container from InitializeComponent is released only
            // on an explicit dispose, then the base service is disposed.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码
        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = "Service1";
        }

        #endregion
    }
}
