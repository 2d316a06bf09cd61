namespace JalviNo.eShop.PosModel
{
    /// <summary>
    /// 服务返回结果
    /// </summary>
    public class ResponseDto
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool success { get; set; }
    }
}
