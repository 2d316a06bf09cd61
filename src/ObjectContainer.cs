using System;
using System.Collections.Concurrent;

namespace JalviNo.eShop.FrameWorkLib.Components
{
    /// <summary>
    /// 对象容器：调用方注册实例，服务按类型取出
    /// </summary>
    public static class ObjectContainer
    {
        private static readonly ConcurrentDictionary<Type, object> instances = new ConcurrentDictionary<Type, object>();

        /// <summary>
        /// Registers the instance that Resolve&lt;T&gt; returns, replacing any earlier one.
        /// </summary>
        public static void Register<T>(T instance)
        {
            instances[typeof(T)] = instance;
        }

        /// <summary>
        /// Returns the instance registered for T.
        /// </summary>
        public static T Resolve<T>()
        {
            return (T)instances[typeof(T)];
        }
    }
}
