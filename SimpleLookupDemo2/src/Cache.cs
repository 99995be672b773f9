using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using Microsoft.ApplicationServer.Caching;
using AppFabricDemo.Entities;

namespace SimpleLookupDemo2
{
    /// <summary>
    /// Wraps one AppFabric cache client. Each trip date maps to a region named in yyyyMMdd form,
    /// and trips are found by the tags stored with them.
    /// </summary>
    public class Cache
    {
        private DataCache _defaultCache;
        public Cache()
        {
            // The factory and DefaultCache must exist before flushCache runs, because flushCache
            // calls into DefaultCache.
            PrepareClient();
            flushCache();
        }

        public DataCache DefaultCache
        {
            get { return _defaultCache; }
            set { _defaultCache = value; }
        }

        private DataCacheFactory _cacheFactory;
        public DataCacheFactory CacheFactory
        {
            get { return _cacheFactory; }
            set { _cacheFactory = value; }
        }

        private void PrepareClient()
        {
            // ListCacheServers is a comma-separated list of host names, and every host uses the
            // same port. The code does not trim entries, so spaces after the commas stay in the
            // host names.
            String[] cacheServersEndpoints = ConfigurationManager.AppSettings["ListCacheServers"].Split(',');
            List<DataCacheServerEndpoint> ls = new List<DataCacheServerEndpoint>(cacheServersEndpoints.Length);

            // ip addresses of cache servers
            foreach (string server in cacheServersEndpoints)
                ls.Add(new DataCacheServerEndpoint(server, 22233));
            
            DataCacheFactoryConfiguration config = new DataCacheFactoryConfiguration();
            config.Servers = ls;

            // A default local cache keeps copies of objects in the client process, so later reads
            // may not need a trip to the server.
            config.LocalCacheProperties = new DataCacheLocalCacheProperties();
            DataCacheClientLogManager.ChangeLogLevel(System.Diagnostics.TraceLevel.Off);
            CacheFactory = new DataCacheFactory(config);

            // Get reference to named cache called "default"
            DefaultCache = CacheFactory.GetDefaultCache();
        }

        #region Region Associated methods

        /// <summary>
        /// Regions can't be created twice, so the method returns early when the name is already
        /// listed among the system regions.
        /// </summary>
        private void createRegion(string regionName)
        {
            // Determine if the named region (regionName) exists in the cache
            List<string> regions = new List<string>(DefaultCache.GetSystemRegions());
            if (regions.Contains(regionName) == true)
                return;

            DefaultCache.CreateRegion(regionName);
        }

        private void flushCache()
        {
            // These names use the same yyyyMMdd form that WriteTripToCache uses for regions.
            // Removing them empties those dates, so every run starts with cache misses for them.
            DefaultCache.RemoveRegion("20101201");
            DefaultCache.RemoveRegion("20101202");
            DefaultCache.RemoveRegion("20101203");
        }
        #endregion

        #region Methods for searching market data
        /// <summary>
        /// This function provides a cache-simulated search based on origin and destination.
        /// It assumes that the trip data exists within the cache. If that data doesn't exist it would need
        /// to be populated from the DB before running this function.  The search is done
        /// by the tags of the origin and destination within the region of the trip date.
        /// </summary>
        /// <param name="tripDate">The date of the trip - this is the region of the cache to search.</param>
        /// <param name="originIndicator">A - Origin Airport or C - Origin City</param>
        /// <param name="originCode">3 character airport code (not name) or city code of origin</param>
        /// <param name="destinationIndicator">A - Destination Airport or C - Destination City</param>
        /// <param name="destinationCode">3 character airport code (not name) of destination airport</param>
        public IEnumerable<KeyValuePair<string, object>> ReadTripFromCacheByMarket
            (string tripDate,
            string originIndicator,
            string originCode,
            string destinationIndicator,
            string destinationCode)
        {
            IEnumerable<KeyValuePair<string, object>> mytrips;

            // Tag strings must match the ones built in WriteTripToCache exactly. For example,
            // origin airport PHX becomes "OAPHX", and destination city CHI becomes "DCCHI".
            List<DataCacheTag> tagList = new List<DataCacheTag>();
            DataCacheTag originTag, destinationTag;

            // Queue up the searches by tag here -- [O]rigin or [D]estination + [C]ity or [A]irport + code
            if (originIndicator == "A")
            {
                //Origin with Airport Code
                originTag = new DataCacheTag("OA" + originCode.Trim());
                tagList.Add(originTag);
            }
            else
            {
                //Origin with City Code
                originTag = new DataCacheTag("OC" + originCode.Trim());
                tagList.Add(originTag);
            }

            if (destinationIndicator == "A")
            {
                //Destinaiton with Airport Code
                destinationTag = new DataCacheTag("DA" + destinationCode.Trim());
                tagList.Add(destinationTag);
            }
            else
            {
                //Destinaiton with City Code
                destinationTag = new DataCacheTag("DC" + destinationCode.Trim());
                tagList.Add(destinationTag);
            }


            // Query the cache using the region name and collection of tags; a region that was
            // removed or never created is created empty first, so the query is a miss.
            createRegion(tripDate);
            mytrips = DefaultCache.GetObjectsByAllTags(tagList, tripDate);

            return mytrips;
        }

        #endregion

        #region Public Methods for loading Cache
        public void WriteTripToCache(Trip aTrip)
        {
            // The region must exist before Put, so it is created on demand from the trip date, for
            // example 2010-12-01 becomes "20101201".
            createRegion(aTrip.TripDate.ToString("yyyyMMdd"));

            // Create tags to be used for searching records in cache 
            // Tags are created for origin and destination cities and airports, and for the carrier
            List<DataCacheTag> tags = new List<DataCacheTag>
                                       {
                                           new DataCacheTag("OA" + aTrip.OriginAirport.Trim()),
                                           new DataCacheTag("DA" + aTrip.DestinationAirport.Trim()),
                                           new DataCacheTag("OC" + aTrip.OriginCity.Trim()),
                                           new DataCacheTag("DC" + aTrip.DestinationCity.Trim()),
                                           new DataCacheTag("CC" + aTrip.CarrierCode.Trim())
                                    };

            // Put the trip into the cache with the specified tags and region.
            try
            {
                // Put overwrites any existing item with the same TripKey in that region, so
                // loading a trip again replaces it rather than adding a copy.
                DefaultCache.Put(aTrip.TripKey, aTrip, tags, aTrip.TripDate.ToString("yyyyMMdd"));
            }
            catch (DataCacheException ex)
            {
                // A failed write is printed and then skipped, so the other trips in the batch are
                // still written.
                Console.Write(ex.Message);
                Console.Write("^^^^");
            }
        }
        #endregion

    }
}
