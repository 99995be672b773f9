// Replacement for the AppFabric cache client, which NuGet does not serve and whose cache servers cannot run
// here: only the members that 008's Cache.cs calls. The cache lives in the client's own process; the servers
// in the configuration are not contacted.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Microsoft.ApplicationServer.Caching
{
    public class DataCacheServerEndpoint
    {
        public DataCacheServerEndpoint(string hostName, int cachePort)
        {
        }
    }

    public class DataCacheLocalCacheProperties
    {
    }

    public class DataCacheFactoryConfiguration
    {
        public IEnumerable<DataCacheServerEndpoint> Servers { get; set; }
        public DataCacheLocalCacheProperties LocalCacheProperties { get; set; }
    }

    public static class DataCacheClientLogManager
    {
        /// <summary>The in-process cache writes no log, so there is nothing to change.</summary>
        public static void ChangeLogLevel(TraceLevel traceLevel)
        {
        }
    }

    public class DataCacheFactory
    {
        static readonly DataCache DefaultCache = new DataCache();

        public DataCacheFactory(DataCacheFactoryConfiguration configuration)
        {
        }

        public DataCache GetDefaultCache()
        {
            return DefaultCache;
        }
    }

    /// <summary>A tag is compared by its text.</summary>
    public sealed record DataCacheTag(string Tag);

    public class DataCacheException : Exception
    {
        public DataCacheException(string message) : base(message)
        {
        }
    }

    /// <summary>Named regions, each holding items by key with the tags they were put with.</summary>
    public class DataCache
    {
        readonly Dictionary<string, Dictionary<string, (object Value, DataCacheTag[] Tags)>> _regions =
            new Dictionary<string, Dictionary<string, (object Value, DataCacheTag[] Tags)>>();

        public IEnumerable<string> GetSystemRegions()
        {
            return _regions.Keys.ToList();
        }

        public bool CreateRegion(string region)
        {
            return _regions.TryAdd(region, new Dictionary<string, (object Value, DataCacheTag[] Tags)>());
        }

        public bool RemoveRegion(string region)
        {
            return _regions.Remove(region);
        }

        /// <summary>Adds the item, or replaces the one with the same key in that region.</summary>
        public void Put(string key, object value, IEnumerable<DataCacheTag> tags, string region)
        {
            if (!_regions.ContainsKey(region))
                throw new DataCacheException("Region " + region + " does not exist.");
            _regions[region][key] = (value, tags.ToArray());
        }

        /// <summary>The items of the region that carry every tag given.</summary>
        public IEnumerable<KeyValuePair<string, object>> GetObjectsByAllTags(IEnumerable<DataCacheTag> tags, string region)
        {
            if (!_regions.ContainsKey(region))
                throw new DataCacheException("Region " + region + " does not exist.");
            return _regions[region].Where(item => tags.All(item.Value.Tags.Contains))
                .Select(item => new KeyValuePair<string, object>(item.Key, item.Value.Value)).ToList();
        }
    }
}
