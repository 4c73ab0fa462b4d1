/*
 * Checks start-up against the platform data. It covers loading the parameter table over each
 * transport, rejecting an unknown appkey, and registering a new company's parameters and loading
 * them on the watchdog's next tick. It also covers reloading on a Redis message and the timers'
 * state through pause, continue and stop. Results are read from logs.txt, the event-log files and
 * config.ini's current_system.
 */
using System.Linq;
using StackExchange.Redis;
using Xunit;

namespace PelriTra.Tests
{
    //start, first start of a new company, reload on a Redis message, pause, continue and stop
    public class StartTests : ServiceTest
    {
        [Theory]
        [InlineData("POST")]
        [InlineData("GET")]
        [InlineData("SOAP")]
        public void A_known_appkey_loads_the_parameter_table_over_each_transport(string posttype)
        {
            // SOAP is neither POST nor GET, so it exercises Set_init2's default branch.
            Ini(posttype, "0");
            Platform(Company("localdb", "db", "localupdatesql", "update jobs set state=@state"));
            Start();

            Assert.Contains("APPKEY有效检测通过", Log());
            Assert.Contains("获取企业参数配置成功", Log());
            // current_system is the value the service stores in config.ini after loading; with
            // localdb and localupdatesql set, it is expected to read exactly "GX1|DB|".
            Assert.Equal("GX1|DB|", CurrentSystem());
            Assert.Contains(":服务已启动", Events());
        }

        [Fact]
        public void An_unknown_appkey_is_logged_and_nothing_is_loaded()
        {
            // The platform's only company has appkey K1, so NO-SUCH-KEY matches nothing.
            Ini("POST", "0", "NO-SUCH-KEY");
            Platform(Company("localdb", "db"));
            Start();

            Assert.Contains("获取企业信息失败，请检查APPK", Log());
            Assert.DoesNotContain("获取企业参数配置成功", Log());
            Assert.Null(CurrentSystem());
            Assert.DoesNotContain("服务已启动", Events());
        }

        [Fact]
        public void A_new_company_registers_every_parameter_and_the_watchdog_then_loads_them()
        {
            // Company() has no parameters, so the service sends up the ones from the synchronous
            // section, plus defaults such as localdbtype mssql and expire_minute 1.
            Ini("POST", "0", synchronous: "localdb=Server=127.0.0.1\nlocalupdatesql=update jobs set state=@state\n");
            Platform(Company());
            Start();

            var registered = ((object[])PlatformCompany()["parameters"]).Cast<System.Collections.Generic.Dictionary<string, object>>()
                .ToDictionary(p => (string)p["transname"], p => (string)p["transvalue"]);
            Assert.Equal("Server=127.0.0.1", registered["localdb"]);
            Assert.Equal("update jobs set state=@state", registered["localupdatesql"]);
            Assert.Equal("mssql", registered["localdbtype"]);
            Assert.Equal("1", registered["expire_minute"]);
            Assert.True(registered.ContainsKey("localupdatewaitsql") && registered.ContainsKey("downpicture_savepath"));
            Assert.DoesNotContain("服务已启动", Events());

            // Calling the static timer handler with a null sender and null args runs one watchdog
            // tick synchronously.
            global::PelriTra.PelriTra.MydoEvent_Main(null, null);  //the watchdog's minute

            Assert.Equal("GX1|DB|", CurrentSystem());
            Assert.Contains("服务已启动", Events());
        }

        [Fact]
        public void A_message_on_the_companys_channel_reloads_the_parameter_table()
        {
            var company = Company("localdb", "db", "localupdatesql", "update jobs set state=@state", "localnewupdatesql", "");
            Platform(company);
            Start();
            Assert.Equal("GX1|DB|", CurrentSystem());

            // A non-empty localnewupdatesql is expected to turn current_system into "XD|GX1|DB|"
            // once the table is reloaded.
            Platform(Company("localdb", "db", "localupdatesql", "update jobs set state=@state", "localnewupdatesql", "proc_new|id"));
            // The channel name is "PelriTra_" plus the appkey, and the message text is "reload".
            using (var redis = ConnectionMultiplexer.Connect(System.Environment.GetEnvironmentVariable("REDIS_SERVER")))
                redis.GetSubscriber().Publish(RedisChannel.Literal("PelriTra_K1"), "reload");
            WaitFor(() => CurrentSystem() == "XD|GX1|DB|", 10);

            // In the wait that follows, each try sleeps 1 s inside the condition plus 100 ms, and
            // an argument of 60 allows 600 tries, so it waits up to about 11 minutes for the log
            // to stop growing.
            Assert.Equal("XD|GX1|DB|", CurrentSystem());
            //every earlier start added a handler of the message: let their reloads end before the next test
            WaitFor(() => { int length = Log().Length; System.Threading.Thread.Sleep(1000); return Log().Length == length; }, 60);
        }

        [Fact]
        public void Pause_continue_and_stop_stop_start_and_dispose_the_timers()
        {
            Ini("POST", "1");
            Platform(Company("localdb", "db", "localupdatesql", "update jobs set state=@state"));
            Start();
            Assert.True(Timer("t").Enabled && Timer("t_main").Enabled);

            //a cycle that has not ended after four cycles (expire_minute 1): the watchdog starts the timer again
            Timer("t").Enabled = false;
            // With t disabled, current_time is set 10 minutes back, past four 1-minute cycles, in
            // the yyyy-MM-ddHH:mm:ss form with no space; one tick must then enable t again.
            zalvoto_tools.IniFiles.WriteString("system", "current_time", System.DateTime.Now.AddMinutes(-10).ToString("yyyy-MM-ddHH:mm:ss"));
            global::PelriTra.PelriTra.MydoEvent_Main(null, null);
            Assert.True(Timer("t").Enabled);

            service.Pause();
            Assert.False(Timer("t").Enabled || Timer("t_main").Enabled);
            Assert.Contains(":服务已暂停", Events());

            service.Continue();
            Assert.True(Timer("t").Enabled && Timer("t_main").Enabled);
            Assert.Contains(":服务已恢复", Events());

            service.StopService();
            // Stopping sets both static timer fields to null, which also tells Dispose not to stop
            // the service again.
            Assert.Null(Timer("t"));
            Assert.Null(Timer("t_main"));
            Assert.Contains(":服务已停止", Events());
        }
    }
}
