/*
 * Static helper over the ASP.NET HttpRuntime.Cache that gives one process-wide store keyed by
 * string, with insert, read, remove, clear, existence and count operations. Null values are never
 * stored, so a null read means the key is absent, which IsExist relies on.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.Caching;
using System.Collections;

namespace SoftwareInspect
{
    public class MemoryCache
    {
        // 将对象添加到内存缓存中.
        public static void InsertMemoryCache(string cachekey, object cacheresult)
        {
            if (cacheresult != null)
            {
                // Insert with no expiry arguments replaces any entry already under the same key.
                HttpRuntime.Cache.Insert(cachekey, cacheresult);
            }
        }

        //获取内存缓存中的对象.
        public static object ReadMemoryCache(string cachekey)
        {
            object cachekeyObj = HttpRuntime.Cache.Get(cachekey);
            if (cachekeyObj != null)
            {
                return (object)cachekeyObj;
            }
            return (null);
        }

        // 移除指定数据缓存.
        public static void RemoveMemoryCache(string cachekey)
        {
            HttpRuntime.Cache.Remove(cachekey);
        }

        // 清除所有缓存(extend).
        public static void Clear()
        {
            // Walks the cache enumerator and removes each key it reaches, turning the key into a
            // string for Remove.
            IDictionaryEnumerator CacheEnum = HttpRuntime.Cache.GetEnumerator();
            while (CacheEnum.MoveNext())
            {
                HttpRuntime.Cache.Remove(CacheEnum.Key.ToString());
            }
        }

        //检查指定的数据缓存是否存在(extend).
        public static bool IsExist(string cachekey)
        {
            return MemoryCache.ReadMemoryCache(cachekey) != null;
        }

        // 获取Cache中一个dictionary的字典类型.
        public static IDictionaryEnumerator GetEnumerator()
        {
            return HttpRuntime.Cache.GetEnumerator();
        }

        // 获取Cache中缓存数据的数量(extend).
        public static int Count
        {
            get { return HttpRuntime.Cache.Count; }
        }
    }
}
