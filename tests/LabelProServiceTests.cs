/*
 * Drives LabelProServiceFactory.Instance against a new SQLite database file per test, built from
 * schema.sql, and checks its results by querying the tables directly afterward. The constructor
 * loads the schema first and then registers the SqlServerStandIn in ObjectContainer, so every
 * Resolve<IDbConnectionFactory> during a test reaches that test's file. Execute and Query open
 * their own short-lived connection per call. The expected package numbers are the branch number,
 * then today's yyMMdd, then a five-digit daily sequence.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Dapper;
using JalviNo.eShop.FrameWorkLib;
using JalviNo.eShop.FrameWorkLib.Components;
using JalviNo.eShop.Tools.LabelProServices;
using Stubs;
using Xunit;

// ObjectContainer is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs the four jobs of LabelProServiceFactory on a fresh stand-in database per test.
    /// </summary>
    public class LabelProServiceTests
    {
        /// <summary>
        /// Computed once, when the class is first used, in the same yyMMdd form as the date segment
        /// of the package numbers.
        /// </summary>
        private static readonly string today = DateTime.Now.ToString("yyMMdd");
        private readonly SqlServerStandIn standIn;
        private readonly LabelProServiceFactory service = LabelProServiceFactory.Instance;

        public LabelProServiceTests()
        {
            // A new GUID file name gives each test an empty database, so sequence numbers and
            // queued boxes never carry over between tests.
            standIn = new SqlServerStandIn(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));
            // The schema goes through StandInCommand, so its T-SQL is rewritten before SQLite runs
            // it.
            Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
            ObjectContainer.Register<IDbConnectionFactory>(standIn);
        }

        private void Execute(string sql, object param = null)
        {
            using (IDbConnection conn = standIn.GetConnection(""))
            {
                // Dapper opens the closed connection itself; when param is an array, it runs the
                // statement once per element.
                conn.Execute(sql, param);
            }
        }

        private List<T> Query<T>(string sql, object param = null)
        {
            using (IDbConnection conn = standIn.GetConnection(""))
            {
                // ToList materialises the rows before the using block disposes the connection.
                return conn.Query<T>(sql, param).ToList();
            }
        }

        /// <summary>
        /// Queues boxes P1 and P2 of branch 0001 (P1 with two sheet detail rows) and P3 of
        /// branch 0009 for printing, and leaves P4 of branch 0001 unqueued.
        /// </summary>
        private void QueueBoxes()
        {
            // The operator rows tie op1 to branch 0001 and op9 to branch 0009.
            Execute("insert into t_sys_operator(oper_id, branch_no) values(@oper_id, @branch_no)",
                new[] { new { oper_id = "op1", branch_no = "0001" }, new { oper_id = "op9", branch_no = "0009" } });
            Execute("insert into t_bd_supcust_info(supcust_no, sup_name) values('S01', @name)", new { name = "Fresh Farm" });
            Execute("insert into t_wm_sheet_master(sheet_no, supcust_no) values('SS001', 'S01')");
            Execute("insert into t_bd_branch_info(branch_no, branch_name) values('0003', @name)", new { name = "East Store" });
            Execute("insert into t_im_sheet_master(sheet_no, d_branch_no) values('DO001', '0003')");
            Execute("insert into t_jh_package_info(package_no, sheet_no, oper_id, print_flag) values(@package_no, 'JH01', @oper_id, @flag)",
                new[]
                {
                    new { package_no = "P1", oper_id = "op1", flag = "2" },
                    new { package_no = "P2", oper_id = "op1", flag = "2" },
                    new { package_no = "P3", oper_id = "op9", flag = "2" },
                    new { package_no = "P4", oper_id = "op1", flag = "0" },
                });
            // P1 has two detail rows for the same voucher, but the listing test expects P1 only
            // once.
            Execute("insert into t_jh_sheet_detail(sheet_no, package_no, voucher_no) values('JH01', @package_no, @voucher_no)",
                new[]
                {
                    new { package_no = "P1", voucher_no = "SS001" },
                    new { package_no = "P1", voucher_no = "SS001" },
                    new { package_no = "P2", voucher_no = "DO001" },
                });
        }

        [Fact]
        public void CreateBoxPackageNo_numbers_each_branch_and_commits_the_batch()
        {
            List<string> numbers = service.CreateBoxPackageNo(new CreateBoxPackageNoParams
            {
                create_qty = 2,
                branch_nos = new List<string> { "0001", "0002" },
                oper_id = "op1",
            });

            // Each branch gets its own sequence starting at 00001, in the order the branches were
            // given: 0001 gets 00001 and 00002, then 0002 gets 00001 and 00002.
            string[] expected = { $"0001{today}00001", $"0001{today}00002", $"0002{today}00001", $"0002{today}00002" };
            Assert.Equal(expected, numbers);
            // The stored rows must also carry print_flag 0 and the caller's oper_id, and in
            // flow_id order they must match the returned list.
            Assert.Equal(expected, Query<string>(
                "select package_no from t_jh_package_info where print_flag=@flag and oper_id=@oper_id order by flow_id",
                new { flag = "0", oper_id = "op1" }));
        }

        [Fact]
        public void AutoPackageNo_alone_continues_the_day_and_stores_the_sheet()
        {
            service.CreateBoxPackageNo(new CreateBoxPackageNoParams { create_qty = 2, branch_nos = new List<string> { "0001" }, oper_id = "op1" });

            // A different operator still continues at 00003 after the two earlier numbers, so the
            // count is per branch and day, not per operator.
            string number = service.AutoPackageNo("0001", "op2", "SH01");

            Assert.Equal($"0001{today}00003", number);
            Assert.Equal("SH01", Query<string>("select sheet_no from t_jh_package_info where package_no=@number", new { number }).Single());
        }

        [Fact]
        public void QueryTodoPrintJob_lists_the_branch_boxes_with_their_supplier_or_store()
        {
            QueueBoxes();

            DataTable rows = service.QueryTodoPrintJob("0001");

            // P1's label comes from the supplier behind voucher SS001, and P2's from the
            // destination store behind DO001. P3 is left out because op9 belongs to branch 0009,
            // and P4 because its print_flag is 0.
            Assert.Equal(new[] { "P1:S01(Fresh Farm)", "P2:0003(East Store)" },
                rows.Rows.Cast<DataRow>().Select(r => r["package_no"] + ":" + r["branch_no"]).OrderBy(s => s));
        }

        [Fact]
        public void UpdateAutoPrintJobStatus_marks_the_jobs_printed()
        {
            QueueBoxes();
            // Convert.ToInt32 is needed because StandInCommand's readers type every column as
            // object, so SQLite's integers arrive as long.
            List<int> flowIds = service.QueryTodoPrintJob("0001").Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["flow_id"])).ToList();

            Assert.True(service.UpdateAutoPrintJobStatus(flowIds).success);

            Assert.Equal(new[] { "P1", "P2" }, Query<string>(
                "select package_no from t_jh_package_info where print_flag=@flag and print_date is not null order by package_no",
                new { flag = "1" }));
            // Once the jobs are printed, they no longer appear in the branch's queue.
            Assert.Equal(0, service.QueryTodoPrintJob("0001").Rows.Count);
        }

        [Fact]
        public void AutoPackageNo_counts_only_this_branch_day_and_length()
        {
            string yesterday = DateTime.Now.AddDays(-1).ToString("yyMMdd");
            // Only the first row counts toward the next number. Yesterday's 00099 has another
            // date, 0002's 00077 another branch, and 999990 has a six-digit suffix, so the result
            // is 00042 + 1 = 00043.
            Execute("insert into t_jh_package_info(package_no, print_flag) values(@package_no, '0')", new[]
            {
                new { package_no = $"0001{today}00042" },
                new { package_no = $"0001{yesterday}00099" },
                new { package_no = $"0002{today}00077" },
                new { package_no = $"0001{today}999990" },
            });

            Assert.Equal($"0001{today}00043", service.AutoPackageNo("0001", "op1", ""));
        }

        [Fact]
        public void AutoPackageNo_in_a_rolled_back_caller_transaction_keeps_no_number()
        {
            using (IDbConnection conn = standIn.GetConnection(""))
            {
                conn.Open();
                using (IDbTransaction transaction = conn.BeginTransaction())
                {
                    // The number is taken inside the caller's transaction on the caller's
                    // connection.
                    Assert.Equal($"0001{today}00001", service.AutoPackageNo("0001", "op1", "", transaction));
                    transaction.Rollback();
                }
            }

            // Getting 00001 again shows that the rolled-back insert left no row behind.
            Assert.Equal($"0001{today}00001", service.AutoPackageNo("0001", "op1", ""));
        }

        [Fact]
        public void CreateBoxPackageNo_gives_up_on_each_branch_when_every_attempt_fails()
        {
            // Both branches' daily sequences are full, and the number after 99999 is taken.
            Execute("insert into t_jh_package_info(package_no, print_flag) values(@package_no, '0')", new[]
            {
                new { package_no = $"0001{today}99999" },
                new { package_no = $"0001{today}100000" },
                new { package_no = $"0002{today}99999" },
                new { package_no = $"0002{today}100000" },
            });

            // An empty list means neither branch produced a number, not a partial list.
            Assert.Empty(service.CreateBoxPackageNo(new CreateBoxPackageNoParams
            {
                create_qty = 2,
                branch_nos = new List<string> { "0001", "0002" },
                oper_id = "op1",
            }));
        }

        [Fact]
        public void CreateBoxPackageNo_returns_no_numbers_when_the_batch_is_rolled_back()
        {
            // Branch 0002's first insert fails with a database error, after branch 0001's two.
            Execute("create trigger refuse_0002 before insert on t_jh_package_info when new.package_no like '0002%' begin select raise(abort, 'refused'); end");

            // The empty result, together with the empty table below, shows that branch 0001's two
            // inserts were undone with the failing branch.
            Assert.Empty(service.CreateBoxPackageNo(new CreateBoxPackageNoParams
            {
                create_qty = 2,
                branch_nos = new List<string> { "0001", "0002" },
                oper_id = "op1",
            }));
            Assert.Empty(Query<string>("select package_no from t_jh_package_info"));
        }

        [Fact]
        public void UpdateAutoPrintJobStatus_fails_when_no_flow_id_matches()
        {
            QueueBoxes();

            // The update reports failure when the flow id matches no row, even though queued jobs
            // exist.
            Assert.False(service.UpdateAutoPrintJobStatus(new List<int> { 999 }).success);
        }

        [Fact]
        public void QueryTodoPrintJob_returns_an_empty_table_when_its_query_fails()
        {
            QueueBoxes();
            // Dropping the detail table makes the listing query fail.
            Execute("drop table t_jh_sheet_detail");

            DataTable rows = service.QueryTodoPrintJob("0001");

            Assert.Equal(0, rows.Rows.Count);
            // The failure comes back as a table with no rows and no columns instead of an
            // exception.
            Assert.Equal(0, rows.Columns.Count);
        }
    }
}
