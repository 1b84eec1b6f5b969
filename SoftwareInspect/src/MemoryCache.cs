/*
 * Provides static helpers around ASP.NET's process-wide `HttpRuntime.Cache` for inserting,
 * reading, removing, clearing, testing and counting entries. Every call works on that single
 * shared store, so keys are global to the process.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Collections;

namespace SoftwareInspect
{
    public class MemoryCache
    {
        /// <summary>
        /// 插入缓存
        /// </summary>
        /// <param name="cachekey">缓存Key</param>
        /// <param name="cacheresult">缓存内容</param>
        public static void InsertMemoryCache(string cachekey, object cacheresult)
        {
            // `Cache.Insert` throws on a null value, so nulls are skipped silently. An existing
            // key is overwritten, and the entry has no expiration.
            if (cacheresult != null)
            {
                 HttpRuntime.Cache.Insert(cachekey, cacheresult);
            }
        }

        /// <summary>
        /// 读取缓存
        /// </summary>
        /// <param name="cachekey">缓存Key</param>
        public static object ReadMemoryCache(string cachekey)
        {
            // `Cache.Get` returns null for a missing key, so null always means absent.
            object obj = HttpRuntime.Cache.Get(cachekey);
            if (obj != null)
                return obj;
            else
                return null;
        }

        /// <summary>
        /// 删除缓存
        /// </summary>
        /// <param name="cachekey">缓存Key</param>
        public static void RemoveMemoryCache(string cachekey)
        {
            HttpRuntime.Cache.Remove(cachekey);
        }

        /// <summary>
        /// 清空所有内存缓存
        /// </summary>
        public static void Clear()
        {
            // Removes entries one key at a time, using the keys produced by the cache enumerator.
            IDictionaryEnumerator CacheEnum = HttpRuntime.Cache.GetEnumerator();

            while (CacheEnum.MoveNext())
            {
                HttpRuntime.Cache.Remove(CacheEnum.Key.ToString());
            }
        }

        /// <summary>
        /// Because nulls are never inserted, a non-null read means the key is currently present.
        /// </summary>
        public static bool IsExist(string cachekey)
        {
            bool result = false;
            object obj = ReadMemoryCache(cachekey);
            if (obj != null)
                result = true;
            return result;
        }

        public static System.Collections.IDictionaryEnumerator GetEnumerator()
        {
            return HttpRuntime.Cache.GetEnumerator();
        }

        public static int Count
        {
            get
            {
                return HttpRuntime.Cache.Count;
            }

        }

    }
}
