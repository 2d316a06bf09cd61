/*
 * Issues box numbers for branches, marks print jobs as printed and lists pending print jobs, using
 * Dapper on SQL Server through a single lazily created instance. CreateBoxPackageNo opens one
 * transaction and calls AutoPackageNo with it for every box of every branch. AutoPackageNo calls
 * AutoPackageNoInner, which gets the next free number from CreateNewPackageNo and inserts it. Each
 * access to Connection resolves a new connection from ObjectContainer, and each method disposes
 * the one it takes.
 */
using System.Data.SqlClient;
using System.Data;
using JalviNo.eShop.PosModel;
using JalviNo.eShop.FrameWorkLib.Components;
using System.Data.Common;
using JalviNo.eShop.FrameWorkLib;
using System.Linq;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Collections.Concurrent;

namespace JalviNo.eShop.Tools.LabelProServices
{
    /// <summary>
    /// 标签打印服务
    /// </summary>
    public class LabelProServiceFactory
    {
        /// <summary>
        /// Lazy&lt;T&gt; builds the instance once on first access to Instance; the private
        /// constructor blocks any other construction.
        /// </summary>
        private static readonly Lazy<LabelProServiceFactory> lazy =
           new Lazy<LabelProServiceFactory>(() => new LabelProServiceFactory());

        public static LabelProServiceFactory Instance { get { return lazy.Value; } }

        private LabelProServiceFactory()
        {
        }

        private IDbConnection Connection
        {
            get
            {
                // Called on every access to Connection, so each caller gets a new connection and
                // must dispose it.
                IDbConnectionFactory connFactory = ObjectContainer.Resolve<IDbConnectionFactory>();
                return connFactory.GetConnection("");
            }
        }
        /// <summary>
        /// 创建箱号
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public List<string> CreateBoxPackageNo(CreateBoxPackageNoParams info)
        {
            List<string> list = new List<string>();
            // All boxes for all branches share this one transaction, so numbers read and inserted
            // earlier are visible to later ones and everything commits or rolls back together.
            using (IDbConnection conn = Connection)
            {
                conn.Open();
                using (IDbTransaction transaction = conn.BeginTransaction())
                {
                    try
                    {
                        //打印箱数量
                        foreach (var branch_no in info.branch_nos)
                        {
                            // Each branch gets create_qty boxes; a quantity of zero or less
                            // creates none for that branch.
                            var createQty = info.create_qty;
                            var times = 0;//一次打印多个箱子，中途有个失败，那执行多10次。
                            while (createQty > 0)
                            {
                                var package_no = AutoPackageNo(branch_no, info.oper_id, "", transaction);
                                if (string.IsNullOrEmpty(package_no))//创建失败
                                {
                                    // times counts consecutive empty results and is reset on
                                    // success, so a branch is given up after the 12th failure in a
                                    // row; numbers it already produced are kept and the next
                                    // branch proceeds.
                                    if (times > 10)
                                    {
                                        break;
                                    }
                                    times++;
                                }
                                else
                                {
                                    times = 0;
                                    createQty--;
                                    list.Add(package_no);
                                }
                            }
                        }
                        // Reached only when no call threw; a null branch_nos or a database error
                        // jumps to the catch instead.
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        // A rollback stores none of the numbers, so none are returned.
                        transaction.Rollback();
                        list.Clear();
                    }
                }
            }
            return list;
        }
        /// <summary>
        /// 生成新箱号
        /// </summary>
        /// <param name="branch_no"></param>
        /// <param name="oper_id"></param>
        /// <param name="sheet_no"></param>
        /// <returns></returns>
        public string AutoPackageNo(string branch_no, string oper_id, string sheet_no, IDbTransaction _trans = null)
        {
            // Without a caller's transaction a private one is used, and any exception becomes a
            // rollback and an empty string.
            if (_trans == null)
            {
                using (IDbConnection conn = Connection)
                {
                    conn.Open();
                    using (IDbTransaction transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            var return_no = AutoPackageNoInner(branch_no, oper_id, sheet_no, transaction);
                            transaction.Commit();
                            return return_no;
                        }
                        catch (Exception ex)
                        {
                            transaction.Rollback();
                            return "";
                        }
                    }
                }
            }
            else
            {
                // With a caller's transaction, exceptions propagate and the caller decides whether
                // to commit or roll back.
                return AutoPackageNoInner(branch_no, oper_id, sheet_no, _trans);
            }
        }
        /// <summary>
        /// 生成新箱号(内部)
        /// </summary>
        /// <param name="branch_no"></param>
        /// <param name="oper_id"></param>
        /// <param name="sheet_no"></param>
        /// <param name="_trans"></param>
        /// <returns></returns>
        private string AutoPackageNoInner(string branch_no, string oper_id, string sheet_no, IDbTransaction _trans)
        {
            try
            {
                string package_no = CreateNewPackageNo(_trans, branch_no);

                #region 增加新箱号

                // The guard makes the statement insert nothing when the number already exists, so
                // Execute reports 0 affected rows; new rows start with print_flag '0'.
                string insertSql = @"
                            if not exists( select 1 from t_jh_package_info where package_no=@package_no)
                            begin
                                insert into t_jh_package_info(package_no,sheet_no,oper_id,oper_date,print_flag) values(@package_no,@sheet_no,@oper_id,getdate(),'0')
                            end
                            ";
                var insertParams = new
                {
                    package_no = package_no,
                    sheet_no = sheet_no,
                    oper_id = oper_id,
                };
                int result = _trans.Connection.Execute(insertSql, insertParams, _trans);
                #endregion 增加新箱号

                // An empty string always means no row was added; an exception goes to the caller,
                // who owns the transaction.
                return result > 0 ? package_no : "";
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        /// <summary>
        /// 创建新箱号
        /// </summary>
        /// <param name="trans"></param>
        /// <returns></returns>
        private string CreateNewPackageNo(IDbTransaction trans, string branch_no)
        {
            // Uses local time, so the sequence restarts each day for each branch.
            string now_str = DateTime.Now.ToString("yyMMdd");      //得到的时间字符串如：161031
            string prefix = string.Format("{0}{1}", branch_no, now_str);
            // Matches only 15-character numbers whose first 10 characters equal the prefix, so it
            // finds numbers only when branch_no is 4 characters; the five sequence digits are
            // zero-padded, so sorting them as text gives numeric order.
            string sql = @"           
            select top 1 package_no from (
                select  substring(package_no,11,5) as package_no from t_jh_package_info where   left (package_no,10)=@prefix  and len(package_no)=15
             ) t  order by package_no desc

            ";
            try
            {
                string package_no = trans.Connection.Query<string>(sql, new { prefix = prefix }, trans, true).FirstOrDefault();
                int i;
                // No earlier number today yields null, TryParse fails and i becomes 0, so the
                // first box is sequence 1.
                i = int.TryParse(package_no, out i) ? i : 0;
                if (i >= 0)
                {
                    i++;
                }
                // Example: branch "0001" on a day formatted "240105" with last sequence "00123"
                // gives "000124010500124". At 99999 the next value has six digits, giving a
                // 16-character number that the len filter above does not match.
                string code = string.Format("{0}{1}", prefix, i.ToString().PadLeft(5, '0'));//前缀再PAD5位；
                return code;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 修改打印任务状态
        /// </summary>
        /// <param name="flowIdList"></param>
        /// <returns></returns>
        public ResponseDto UpdateAutoPrintJobStatus(List<int> flowIdList)
        {
            ResponseDto responseDto = new ResponseDto();
            // An empty list returns a new ResponseDto without touching the database; a null list
            // throws here.
            if (flowIdList.Count == 0)
            {
                return responseDto;
            }
            var updateSql = "Update t_jh_package_info set print_flag=1 , print_date=getdate() where flow_id in ({0}) ";
            // The ids are ints, so the joined text has only digits, minus signs and commas; [3, 7]
            // gives "flow_id in (3,7)".
            var flowIds = string.Join(",", flowIdList);//参数
            var updateSqlExec = string.Format(updateSql, flowIds);
            using (IDbConnection conn = Connection)
            {
                // success is true if at least one row changed; ids that match no row are not
                // reported.
                int execcount = conn.Execute(updateSqlExec);
                responseDto.success = execcount > 0;//更新成功
                return responseDto;
            }
        }
        /// <summary>
        /// 查询待打印任务数据
        /// </summary>
        /// <param name="branch_no"></param>
        /// <returns></returns>
        public DataTable QueryTodoPrintJob(string branch_no)
        {
            // Selects packages with print_flag '2' whose operator belongs to the given branch,
            // joined to sheet details on sheet and package number. The output column branch_no is
            // not the operator's branch but a "code(name)" text chosen by the first two letters of
            // the voucher: supplier/customer for SS and SO, destination branch for DO, branch for
            // DY, otherwise empty.
            var querySql = @"
			        select 
                     t.flow_id
		            ,(CASE SUBSTRING(t.voucher,1,2)  
						        when 'SS' then  (select rtrim(isnull(m.supcust_no,''))+'('+isnull(s.sup_name,'')+')'  from t_wm_sheet_master m with(nolock) inner join t_bd_supcust_info s  with(nolock) on m.supcust_no=s.supcust_no   where m.sheet_no= voucher )
						        when 'SO' then  (select rtrim(isnull(m.supcust_no,''))+'('+isnull(s.sup_name,'')+')'  from t_wm_sheet_master m  with(nolock) inner join t_bd_supcust_info s  with(nolock) on m.supcust_no=s.supcust_no   where m.sheet_no= voucher )

						        when 'DO' then  (select   rtrim(isnull(m.d_branch_no,''))+'('+isnull(s.branch_name,'')+')' from t_im_sheet_master m  with(nolock) inner join t_bd_branch_info s  with(nolock) on m.d_branch_no=s.branch_no where m.sheet_no= voucher)
						        when 'DY' then   (select  rtrim(isnull(m.branch_no,''))+'('+isnull(s.branch_name,'')+')' from t_pm_sheet_master m  with(nolock) inner join t_bd_branch_info s  with(nolock) on m.branch_no=s.branch_no where sheet_no= voucher)

						         else  '' end
			         ) as branch_no
			         ,t.sheet_no
			         ,t.voucher as voucher_no
			         ,t.package_no
		         from 
			        (
			            select  
                            m.*,d.voucher_no as voucher 
			            from 
				        (
					           		select flow_id,sheet_no,package_no,t.branch_no from t_jh_package_info  m with(nolock) left join t_sys_operator t with(nolock) on m.oper_id=t.oper_id 
					                where print_flag='2' and branch_no=@branch_no
				         ) m left join t_jh_sheet_detail  d with(nolock)  on m.sheet_no=d.sheet_no and m.package_no=d.package_no  and m.sheet_no is not null 
			     ) t";

            try
            {
                using (IDbConnection conn = Connection)
                {
                    DataTable dt = new DataTable();
                    IDataReader idreader = conn.ExecuteReader(querySql, new { branch_no = branch_no });
                    // The detail join can return several rows for one package, one per matching
                    // detail row.
                    dt.Load(idreader);

                    // Clone copies the columns but no rows, so duplicates can be skipped while
                    // copying.
                    DataTable result_table = dt.Clone();//相同基本每列
                    var dic = new Dictionary<string, bool>();
                    foreach (DataRow r in dt.Rows)
                    {
                        // DBNull formats as empty text, so a package with no voucher gets the key
                        // "_" plus its package number; the first row seen for each key is kept and
                        // later ones are dropped.
                        string _key = string.Format("{0}_{1}", r["branch_no"] ?? "", r["package_no"] ?? "");
                        if (!dic.ContainsKey(_key))
                        {
                            result_table.Rows.Add(r.ItemArray);
                            dic.Add(_key, true);
                        }
                    }

                    return result_table;
                }
            }
            catch (Exception ex)
            {
                // Any query error returns a table with no columns; an empty result keeps its
                // columns.
                return new DataTable();
            }
        }
    }
}
