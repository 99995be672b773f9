using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Diagnostics;
using System.Data;
using AppFabricDemo.Entities;

#region Query Information

/*
 * This program provides a console interface that can be used for prompting market-based queries 
 * against data loaded into shared cache's named regions, which correspond to a trip date, and in which there
 * are associated tags for origin city, destination city, origin airport and destination airport.
 * Shared cache and its API does not support an ad-hoc query capability and thus to mitigate this
 * tags are basically used to index the datasets and allow near-instantaneous look-up.
 *
 * When a query is made via the console, the input string holds the trip date, followed by an indicator and
 * code for the origin and an indicator and code for the destination, which together form a "market".
 * If the market is not found in the cache, the trips are read from SQL with a stored procedure
 * and then added to the cache.
 */

#endregion

namespace SimpleLookupDemo2
{
    class Program
    {
        static void Main(string[] args)
        {
            AirportCity _airportCity = new AirportCity();
            
            //If the file path is updated, the file needs to go with it - this is not built into the assembly as a resource
            _airportCity.LoadCityCodeData(@"../../AirportCityCodes.txt");

            List<Trip> tripList = new List<Trip>();
            IEnumerable<KeyValuePair<string, object>> tripsSelected;

            Stopwatch readCacheTime;
            Stopwatch addToCacheTime;
            Stopwatch readDbTime;

            // Creating the Cache connects to the servers and removes the preloaded date regions
            // before any query is made.
            Cache myCache = new Cache();
            Database myDb = DatabaseFactory.CreateDatabase("AppFabricTestDb");
            
            //You may need to create the stored procdure called "SelectFlightsByMarket" on your
            //MS SQL Instance

            while (true)
            {
                // The input uses fixed positions and needs at least 18 characters. Characters 0-7
                // are the date (yyyyMMdd), 8 is the origin indicator, 9-13 are the origin code
                // padded to five, 14 is the destination indicator, and 15-17 are the destination
                // code. Shorter input is refused and asked for again.
                Console.Write("\r\nEnter market query [20101201CCHI  APHX]: ");
                string userMarket = Console.ReadLine();
                // An empty or whitespace-only line ends the loop.
                if (string.IsNullOrWhiteSpace(userMarket) == true)
                    break;
                if (userMarket.Length < 18)
                {
                    Console.WriteLine("A market query needs 18 characters.");
                    continue;
                }

                string day, originIndicator, originCode, destinationIndicator, destinationCode;

                day = userMarket.Substring(0, 8);
                originIndicator = userMarket.Substring(8, 1);
                // The origin field is five characters wide, so "CHI  " keeps its padding here. The
                // padding is trimmed later when the tags are built.
                originCode = userMarket.Substring(9, 5);
                destinationIndicator = userMarket.Substring(14, 1);
                destinationCode = userMarket.Substring(15, 3);

                // New stopwatches are created for each query, so each reported time covers only
                // that query.
                readCacheTime = new Stopwatch();
                addToCacheTime = new Stopwatch();
                readDbTime = new Stopwatch();
                
                readCacheTime.Start();

                // The date string doubles as the region name, so it must be in the same yyyyMMdd
                // form used when the trips were written.
                tripsSelected = myCache.ReadTripFromCacheByMarket(day, originIndicator, originCode, 
                                                          destinationIndicator, destinationCode );

                readCacheTime.Stop();

                #region Cache Miss
                
                /*If there is no data found in cache, then the trip data associated with the incoming origin-destination pair is
                read from a SQL instance, placed into a list of trips and then added to appfabric's cache.
                */

                if (!tripsSelected.Any())
                {

                    Console.WriteLine("Cache miss.");

                    readDbTime.Start();
                  
                    // The stored procedure receives the same five raw strings, including the
                    // padded origin code.
                    using (IDataReader reader = myDb.ExecuteReader("SelectFlightsByMarket",
                          day, originIndicator, originCode, destinationIndicator, destinationCode))
                    {
                        while (reader.Read())
                        {
                            Trip aTrip = new Trip(reader);

                            Console.WriteLine(string.Format("Object returned: \r\n{0}", aTrip.ToString()));

                            tripList.Add(aTrip);
                        }
                    }
                    readDbTime.Stop();

                    Console.WriteLine(string.Format("Total Read DB time    : {0:F} ms", readDbTime.Elapsed.TotalMilliseconds));
               
                    // Trips are written only after the reader is closed, so the database time and
                    // the cache write time are measured separately.
                    if (tripList.Count != 0)
                    {
                        addToCacheTime.Start();
                        for (int i = 0; i < tripList.Count; i++)
                        {
                            Trip aTrip = tripList[i];
                            myCache.WriteTripToCache(aTrip);
                        }
                        addToCacheTime.Stop();
                        Console.WriteLine(string.Format("Total Write Cache time: {0:F} ms", addToCacheTime.Elapsed.TotalMilliseconds));
                        Console.WriteLine("{0} record(s) found.", tripList.Count());
                    }
                    else
                        Console.WriteLine("No results found in DB.");

                    Console.WriteLine();
                    // tripList is shared across loop passes, so it must be cleared here or the
                    // next miss would write these trips again.
                    tripList.Clear();
                
                #endregion
                
                }
                else
                {
                    Console.WriteLine("Cache hit.");

                    foreach (KeyValuePair<string, object> kvp in tripsSelected)
                    {
                        // Only Trip objects are stored under these tags, so the cast assumes every
                        // value is a Trip.
                        Trip aTrip = (Trip)kvp.Value;

                        Console.WriteLine(string.Format("Object returned: \r\n{0}", aTrip.ToString()));
                    }

                    Console.WriteLine(string.Format("Total Read Cache time : {0:F} ms", readCacheTime.Elapsed.TotalMilliseconds));
                    // Count() enumerates the result a second time.
                    Console.WriteLine("{0} record(s) found.", tripsSelected.Count());
                    Console.WriteLine();
                }
            }                        
        }                           
    }
}
