/*
 * Drives each download routine of the service directly after a start and checks what lands in the
 * local database, in the log or as the platform's accepted marks. Most cases run twice, on MySQL
 * and on SQL Server, with Schema rebuilding the tables first. The feedback, reply and picture
 * cases use SQL Server only, and the last case lets the timer run every routine on its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using System.Linq;
using PelriTraService = global::PelriTra.PelriTra;

namespace PelriTra.Tests
{
    //new, status, wait and OA records on both local databases: "mysql" (MariaDB) and "mssql" (the SQL Server stand-in)
    public class SyncTests : ServiceTest
    {
        [Theory]
        [InlineData("mysql")]
        [InlineData("mssql")]
        public void New_records_run_the_named_procedure_and_the_ids_it_gives_back_are_accepted(string db)
        {
            Schema(db);
            // localnewupdatesql names the procedure, followed after '|' by the record fields
            // passed to it in order.
            var company = Company(Db(db, "localnewupdatesql", "proc_new|id,title"));
            // other is not in the column list, so it reaches no parameter.
            company["new"] = new[] { new { id = "1", title = "甲", other = "x" }, new { id = "2", title = "乙", other = "y" } };
            Platform(company);
            Start();

            PelriTraService.DownLoad_New();

            // This checks that both records were inserted by proc_new with their id and title.
            Assert.Equal(new[] { "1|甲", "2|乙" }, Query(db, "select id, title from proc_new order by id"));
            //MariaDB's procedure gives back the id it took; the SQL Server stand-in's output parameters are NULL
            Assert.Equal(db == "mysql" ? new[] { "1", "2" } : new string[0], Marked(PlatformCompany()["new"], "accepted", "id"));
        }

        [Theory]
        [InlineData("mysql")]
        [InlineData("mssql")]
        public void Records_run_the_statements_of_their_status_with_mapped_values(string db)
        {
            Schema(db);
            // localupdatesql_status_1 holds the statements for status 1, split on '|' and run in
            // order, and status 3 has none. The engineer mapping is either "code:name|" pairs or
            // "SQL" followed by a query that returns code and name.
            var company = Company(Db(db, "localupdatesql_status_column", "status",
                "localupdatesql_status_1", "insert into jobs(record_number, engineerid, memo) values(@record_number, @engineerid, '#wxfzr#')"
                    + "|update jobs set state='twice' where record_number=@record_number",
                "localupdateparm", "record_number|engineerid|status",
                "localreplacecolumn", "engineerid",
                //on SQL Server the table may be a query of the local database
                "localreplacecolumn_engineerid_table", db == "mysql" ? "ae1:王五|e1:张三|e2:李四|" : "SQLselect code, name from engineers"));
            company["download"] = new[] {
                new { record_number = "A1", engineerid = "e2,e1", status = "1" },
                new { record_number = "A2", engineerid = "e1", status = "3" } };
            Platform(company);
            Start();

            PelriTraService.DownLoad();

            // A1's engineerid "e2,e1" maps to "李四,张三," with a trailing comma, the memo's #wxfzr#
            // takes only the first name, 李四, and the second statement sets state.
            Assert.Equal(new[] { "A1|李四,张三,|李四|twice" }, Query(db, "select record_number, engineerid, memo, state from jobs"));
            Assert.Contains("3-NO-A2:e1:3:", Log());  //no statement for status 3: only logged
        }

        [Theory]
        [InlineData("mysql")]
        [InlineData("mssql")]
        public void A_statement_the_local_database_refuses_is_logged(string db)
        {
            Schema(db);
            // no_such_table exists in neither database, so the insert fails inside the service.
            var company = Company(Db(db, "localupdatesql", "insert into no_such_table values(@record_number)", "localupdateparm", "record_number"));
            company["download"] = new[] { new { record_number = "A1" } };
            Platform(company);
            Start();

            PelriTraService.DownLoad();

            // This is a regex match: the failure text must follow the log prefix and name the
            // table.
            Assert.Matches("处理下载数据失败：.*no_such_table", Log());
        }

        [Theory]
        [InlineData("mysql")]
        [InlineData("mssql")]
        public void Wait_records_run_the_wait_statement_with_mapped_values(string db)
        {
            Schema(db);
            var company = Company(Db(db, "localupdatewaitsql", "insert into waits(record_number, engineerid) values(@record_number, '#wxfzr#')",
                "localupdatewaitparm", "record_number|engineerid",
                "localreplacewaitcolumn", "engineerid",
                "localreplacewaitcolumn_engineerid_table", "ae1:王五|e1:张三|e2:李四|"));
            // For W2, "e1,e2" puts only the first mapped name, 张三, into the placeholder, as the
            // assertion expects.
            company["waitinfo"] = new[] { new { record_number = "W1", engineerid = "e2" }, new { record_number = "W2", engineerid = "e1,e2" } };
            Platform(company);
            Start();

            PelriTraService.DownLoad_WaitInfo();

            Assert.Equal(new[] { "W1|李四", "W2|张三" }, Query(db, "select record_number, engineerid from waits order by record_number"));
        }

        [Theory]
        [InlineData("mysql")]
        [InlineData("mssql")]
        public void Each_OA_form_runs_its_procedure_and_the_ids_it_gives_back_are_accepted(string db)
        {
            Schema(db);
            // localoaparm lists the form names, split on '|', and each form has its own column
            // list and procedure.
            var company = Company(Db(db, "localoaparm", "leave|trip",
                "localoacolumns_leave", "id,person", "localoaupdate_leave", "proc_oa_leave",
                "localoacolumns_trip", "id,city", "localoaupdate_trip", "proc_oa_trip"));
            // days is not in leave's column list, so it reaches no parameter.
            company["oa"] = new Dictionary<string, object> {
                { "leave", new[] { new { id = "L1", person = "张三", days = "2" } } },
                { "trip", new[] { new { id = "T1", city = "上海" } } } };
            Platform(company);
            Start();

            PelriTraService.DownLoad_OA();

            Assert.Equal(new[] { "L1|张三" }, Query(db, "select id, person from proc_oa_leave"));
            Assert.Equal(new[] { "T1|上海" }, Query(db, "select id, city from proc_oa_trip"));
            var oa = (Dictionary<string, object>)PlatformCompany()["oa"];
            // Only the MySQL procedures give an id back, so on SQL Server nothing is marked
            // accepted.
            Assert.Equal(db == "mysql" ? new[] { "L1", "T1" } : new string[0],
                Marked(oa["leave"], "accepted", "id").Concat(Marked(oa["trip"], "accepted", "id")));
        }

        //engineers' feedback and replies always go to SQL Server
        [Fact]
        public void Engineers_feedback_lands_as_calls_of_the_feedback_procedure()
        {
            // The feedback and reply lists are each sent to their own procedure with the four
            // shared columns plus three of their own.
            Messages_land_as_calls("feedback", PelriTraService.DownLoad_Message_Feedback_Info, "proc_exec_app_message_feedback_add",
                "feedback_person", "feedback_content", "feedback_type");
        }

        [Fact]
        public void Engineers_replies_land_as_calls_of_the_reply_procedure()
        {
            Messages_land_as_calls("reply", PelriTraService.DownLoad_Message_Reply_Info, "proc_exec_app_message_reply_add",
                "reply_person", "reply_content", "reply_node");
        }

        /// <summary>
        /// In each row, every column's value is the column name plus "一" or "二", such as
        /// record_table一, so a whole row can be compared as one joined string.
        /// </summary>
        void Messages_land_as_calls(string list, Action download, string procedure, params string[] columns)
        {
            Schema("mssql");
            var company = Company(Db("mssql"));
            string[] all = new[] { "record_table", "record_number", "info_num", "subid" }.Concat(columns).ToArray();
            company[list] = new[] { "一", "二" }.Select(n => all.ToDictionary(c => c, c => c + n)).ToArray();
            Platform(company);
            Start();

            download();

            // The calls are read back as rows of a table named after the procedure, one row per
            // record, with the columns in the same order.
            Assert.Equal(new[] { string.Join("|", all.Select(c => c + "一")), string.Join("|", all.Select(c => c + "二")) },
                Query("mssql", "select " + string.Join(", ", all) + " from " + procedure + " order by subid"));
        }

        //pictures of the four known types are saved, recorded and accepted; others are not saved, a missing one is not accepted
        [Fact]
        public void Pictures_are_saved_recorded_and_accepted()
        {
            Schema("mssql");
            // The path ends in "/" because file names are appended to it directly.
            string folder = Path.Combine(Dir, "pictures") + "/";
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(folder + "a.jpg", new byte[5]);  //an older, longer picture of the same name is replaced
            var company = Company(Db("mssql", "downpicture_savepath", folder));
            // a.jpg and B.PNG are the saved pictures; c.txt is not a known type, and d.jpg has no
            // entry in the files map.
            company["pictures"] = new[] {
                new { name = "a.jpg", pass = "upload/a.jpg", type = "1", description = "现场", upload_personnel = "张三", record_number = "R1", info_num = "I1", subid = "1" },
                new { name = "B.PNG", pass = "upload/B.PNG", type = "1", description = "铭牌", upload_personnel = "李四", record_number = "R2", info_num = "I2", subid = "2" },
                new { name = "c.txt", pass = "upload/c.txt", type = "1", description = "", upload_personnel = "李四", record_number = "R3", info_num = "I3", subid = "3" },
                new { name = "d.jpg", pass = "upload/d.jpg", type = "1", description = "", upload_personnel = "李四", record_number = "R4", info_num = "I4", subid = "4" } };
            // The keys are lower-case, so B.PNG's data sits under upload/b.png.
            Platform(company, new Dictionary<string, string> {
                { "upload/a.jpg", Convert.ToBase64String(new byte[] { 0xFF, 0xD8, 1 }) },
                { "upload/b.png", Convert.ToBase64String(new byte[] { 0x89, 0x50, 2 }) },
                { "upload/c.txt", Convert.ToBase64String(new byte[] { 3 }) } });
            Start();

            PelriTraService.DownLoad_Picture();

            Assert.Equal(new byte[] { 0xFF, 0xD8, 1 }, File.ReadAllBytes(folder + "a.jpg"));
            // The saved name is lower-cased to b.png, while the recorded row keeps B.PNG with an
            // upper-case .PNG extension.
            Assert.Equal(new byte[] { 0x89, 0x50, 2 }, File.ReadAllBytes(folder + "b.png"));
            Assert.False(File.Exists(folder + "c.txt"));
            // The description is recorded with the "解忧手机上传：" prefix, and tbvalue holds the
            // record_number.
            Assert.Equal(new[] { "a.jpg|.JPG|R1|解忧手机上传：现场|张三", "B.PNG|.PNG|R2|解忧手机上传：铭牌|李四" },
                Query("mssql", "select filename, extension, tbvalue, bz, djry from proc_exec_files_add order by tbvalue"));
            // c.txt and d.jpg, which has no entry in the files map, are left unaccepted.
            Assert.Equal(new[] { "I1", "I2" }, Marked(PlatformCompany()["pictures"], "accepted", "info_num"));
        }

        //with useTimer the service runs the whole cycle by itself every expire_minute minutes
        [Fact]
        public void The_timer_runs_the_cycle_every_expire_minute()
        {
            Schema("mysql");
            // useTimer 1 starts the timers, and expire_minute sets one-minute cycles.
            Ini("POST", "1");
            var company = Company(Db("mysql", "expire_minute", "1", "localnewupdatesql", "proc_new|id,title",
                "localupdatesql", "insert into jobs(record_number) values(@record_number)", "localupdateparm", "record_number",
                "localupdatewaitsql", "insert into waits(record_number) values(@record_number)", "localupdatewaitparm", "record_number",
                "localoaparm", "leave", "localoacolumns_leave", "id,person", "localoaupdate_leave", "proc_oa_leave"));
            company["new"] = new[] { new { id = "N1", title = "甲" } };
            company["download"] = new[] { new { record_number = "A1" } };
            company["waitinfo"] = new[] { new { record_number = "W1" } };
            company["oa"] = new Dictionary<string, object> { { "leave", new[] { new { id = "L1", person = "张三" } } } };
            Platform(company);
            Start();

            // Waits up to 90 s, 900 polls of 100 ms, for the log text written when the cycle is
            // started again; the assertions then require each kind of data to have landed exactly
            // once.
            WaitFor(() => Log().Contains("再次启动时钟循环服务"), 90);

            Assert.Equal(new[] { "N1" }, Query("mysql", "select id from proc_new"));
            Assert.Equal(new[] { "A1" }, Query("mysql", "select record_number from jobs"));
            Assert.Equal(new[] { "W1" }, Query("mysql", "select record_number from waits"));
            Assert.Equal(new[] { "L1" }, Query("mysql", "select id from proc_oa_leave"));
        }
    }
}
