using System.Collections.Generic;

namespace JalviNo.eShop.Tools.LabelProServices
{
    /// <summary>
    /// 创建箱号，参数
    /// </summary>
    public class CreateBoxPackageNoParams
    {
        /// <summary>
        /// 箱数量
        /// </summary>
        public int create_qty { get; set; }

        /// <summary>
        /// 店铺列表
        /// </summary>
        public List<string> branch_nos { get; set; }

        /// <summary>
        /// 操作员
        /// </summary>
        public string oper_id { get; set; }

    }
}
