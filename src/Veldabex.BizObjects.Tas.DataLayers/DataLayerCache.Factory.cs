/*
 * Picks and holds the one cache implementation the data layer uses, based on the server
 * environment's DataLayerCache setting. On first access to Instance, the setting is parsed into
 * CacheType and the matching subclass is built and stored in a static field; later accesses return
 * that same object. ClearCaches forwards to ResetCache on that instance, creating it first if
 * needed.
 */
using System;
using Veldabex.ConfigurationSections;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    public partial class DataLayerCache
    {
        [Serializable]
        public enum CacheType
        {
            SingleMachine,
            NLBSqlNotification,
            NLBTimeStamp,
            Disabled
        }

        [Serializable]
        public enum ObjectType
        {
            Test,
            Question,
            Category
        }

        /// <summary>
        /// Set once by the Instance getter and never replaced afterwards.
        /// </summary>
        private static DataLayerCache _instance;

        public static DataLayerCache Instance
        {
            get
            {
                if (_instance == null)
                {
                    CacheType cacheType;
                    try
                    {
                        // A missing setting falls back to SingleMachine. Enum.Parse with two
                        // arguments is case-sensitive and also accepts numeric text, so "3" yields
                        // Disabled.
                        if (VeldabexConfiguration.ServerEnvironment.DataLayerCache.String != null)
                        {
                            cacheType = (CacheType)Enum.Parse(typeof(CacheType),
                                VeldabexConfiguration.ServerEnvironment.DataLayerCache.String);
                        }
                        else
                        {
                            cacheType = CacheType.SingleMachine;
                        }
                    }
                    catch (Exception)
                    {
                        // Any parse failure, such as unknown or wrongly cased text, also falls
                        // back to SingleMachine rather than failing the caller.
                        cacheType = CacheType.SingleMachine;
                    }

                    switch (cacheType)
                    {
                        case CacheType.SingleMachine:
                            _instance = new DataLayerCacheSingleMachine();
                            break;
                        case CacheType.NLBSqlNotification:
                            _instance = new DataLayerCacheNLBSqlNotification();
                            break;
                        case CacheType.NLBTimeStamp:
                            _instance = new DataLayerCacheNLBTimeStamp();
                            break;
                        case CacheType.Disabled:
                            _instance = new DataLayerCacheDisabled();
                            break;
                        // Reached when numeric text parses to a value with no named member, for
                        // example "9"; that case gets the disabled cache.
                        default:
                            _instance = new DataLayerCacheDisabled();
                            break;

                    }
                }
                return _instance;
            }
        }

        public static void ClearCaches()
        {
            Instance.ResetCache();
        }
    }
}
