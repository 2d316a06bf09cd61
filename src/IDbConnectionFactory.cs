using System.Data;

namespace JalviNo.eShop.FrameWorkLib
{
    /// <summary>
    /// 数据库连接工厂，由调用方实现并注册到 ObjectContainer
    /// </summary>
    public interface IDbConnectionFactory
    {
        /// <summary>
        /// Returns a new, closed connection that the caller opens and disposes; "" names the
        /// default database.
        /// </summary>
        IDbConnection GetConnection(string name);
    }
}
