/*
 * Runs the label service end to end against a SQLite-backed SqlServerStandIn. It builds a fresh
 * database from schema.sql and registers the factory in ObjectContainer before the service is
 * first touched. It then creates box numbers and seeds the operator, supplier and sheet rows that
 * tie branch 0001's boxes to receiving sheet JH0001. Finally it lists that branch's pending print
 * jobs, marks them printed by flow_id, and lists them again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Dapper;
using JalviNo.eShop.FrameWorkLib;
using JalviNo.eShop.FrameWorkLib.Components;
using JalviNo.eShop.PosModel;
using JalviNo.eShop.Tools.LabelProServices;
using Stubs;

namespace Example
{
    /// <summary>
    /// A caller of the label-printing service, on the SQL Server stand-in.
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            // The caller's part: a fresh database with the library's tables, registered for it.
            SqlServerStandIn standIn = new SqlServerStandIn(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));
            // SqlServerStandIn ignores the name argument. The connection comes back closed, and
            // Dapper's Execute opens and closes it itself.
            using (IDbConnection conn = standIn.GetConnection(""))
            {
                // The whole schema runs as one command whose text is first rewritten, so T-SQL
                // forms such as int identity(1,1) become SQLite's.
                conn.Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
            }
            // Register happens before LabelProServiceFactory.Instance is read, so a Resolve of
            // IDbConnectionFactory finds this instance.
            ObjectContainer.Register<IDbConnectionFactory>(standIn);
            LabelProServiceFactory service = LabelProServiceFactory.Instance;

            List<string> numbers = service.CreateBoxPackageNo(new CreateBoxPackageNoParams
            {
                create_qty = 2,
                branch_nos = new List<string> { "0001", "0002" },
                oper_id = "1001",
            });
            Console.WriteLine("Created boxes: " + string.Join(", ", numbers));
            Console.WriteLine("One more box: " + service.AutoPackageNo("0001", "1001", ""));

            // The rest of the shop system's part: operator 1001 works at branch 0001, and the
            // branch's first two boxes go out on receiving sheet JH0001 of supplier sheet SS0001.
            List<string> queued = numbers.Where(n => n.StartsWith("0001")).ToList();
            using (IDbConnection conn = standIn.GetConnection(""))
            {
                conn.Execute("insert into t_sys_operator(oper_id, branch_no) values(@oper_id, @branch_no)", new { oper_id = "1001", branch_no = "0001" });
                conn.Execute("insert into t_bd_supcust_info(supcust_no, sup_name) values(@supcust_no, @sup_name)", new { supcust_no = "S001", sup_name = "Green Valley Farm" });
                conn.Execute("insert into t_wm_sheet_master(sheet_no, supcust_no) values(@sheet_no, @supcust_no)", new { sheet_no = "SS0001", supcust_no = "S001" });
                // Dapper runs the insert once per element of the sequence, giving one detail row
                // per queued box.
                conn.Execute("insert into t_jh_sheet_detail(sheet_no, package_no, voucher_no) values(@sheet_no, @package_no, @voucher_no)",
                    queued.Select(n => new { sheet_no = "JH0001", package_no = n, voucher_no = "SS0001" }));
                // Dapper expands in @queued into one parameter per list item.
                conn.Execute("update t_jh_package_info set sheet_no=@sheet_no, print_flag=@print_flag where package_no in @queued",
                    new { sheet_no = "JH0001", print_flag = "2", queued });
            }

            DataTable todo = PrintTodo(service);
            // The flow_id values read from the first listing are what get marked.
            ResponseDto response = service.UpdateAutoPrintJobStatus(todo.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["flow_id"])).ToList());
            Console.WriteLine("Marked printed: " + response.success);
            // The second listing shows whatever is still pending after the update.
            PrintTodo(service);
        }

        /// <summary>
        /// Prints branch 0001's boxes waiting to be printed and returns them.
        /// </summary>
        private static DataTable PrintTodo(LabelProServiceFactory service)
        {
            DataTable todo = service.QueryTodoPrintJob("0001");
            Console.WriteLine($"To print at branch 0001: {todo.Rows.Count}");
            foreach (DataRow row in todo.Rows)
            {
                Console.WriteLine($"  flow {row["flow_id"]}: box {row["package_no"]}, {row["branch_no"]}, voucher {row["voucher_no"]}");
            }
            return todo;
        }
    }
}
