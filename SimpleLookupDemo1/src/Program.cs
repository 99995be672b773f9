/*
 * Runs a console loop that reads fixed-width market queries, splits each into five parameters and
 * executes a stored procedure through an Enterprise Library database, printing every returned row
 * as a Trip along with the elapsed time. The city code data is loaded once before the loop. An
 * empty or whitespace line ends the program.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;

using AppFabricDemo.Entities;

using Microsoft.Practices.EnterpriseLibrary.Data;

namespace SimpleLookupDemo1
{
    class Program
    {
        static void Main(string[] args)
        {
            AirportCity ac = new AirportCity();
            // The relative path is resolved against the process's current working directory.
            ac.LoadCityCodeData(@"../../AirportCityCodes.txt");

            // The five named placeholders are filled by the AddInParameter calls below, so input
            // is passed as parameter values rather than spliced into the SQL text.
            string query = "exec SelectFlightsByMarket @marketDate, @depType, @depCode, @arrType, @arrCode";
           
            string userQuery;
            string marketDate, depType, depCode, arrType, arrCode;

            List<Trip> trips = new List<Trip>();
            Stopwatch time;

            Database database = DatabaseFactory.CreateDatabase("AppFabricTestDb");

            while (true)
            {
                Console.Write("\r\nEnter market query [20101201CCHI  APHX]: ");
                userQuery = Console.ReadLine();

                if (string.IsNullOrWhiteSpace(userQuery))
                    return;
                // Longer input is accepted and characters past index 17 are ignored.
                if (userQuery.Length < 18)
                {
                    Console.WriteLine("A market query needs 18 characters.");
                    continue;
                }

                // Fixed-width input: date 0-7, departure type 8, departure code 9-13 (five chars),
                // arrival type 14, arrival code 15-17.
                marketDate = userQuery.Substring(0, 8);  // srdepdate
                depType = userQuery.Substring(8, 1);     // srdeptype
                // The departure code keeps any padding spaces, e.g. "20101201CCHI  APHX" gives
                // depCode "CHI  ", arrType "A" and arrCode "PHX".
                depCode = userQuery.Substring(9, 5);     // srdeptersource
                arrType = userQuery.Substring(14, 1);    // srarrtype
                arrCode = userQuery.Substring(15, 3);    // srarrsource

                // Timing covers building the command, executing it and reading and printing every
                // row.
                time = new Stopwatch();
                time.Start();
                DbCommand command = database.GetSqlStringCommand(query);
                database.AddInParameter(command, "@marketDate", DbType.String, marketDate);
                database.AddInParameter(command, "@depType", DbType.String, depType);
                database.AddInParameter(command, "@depCode", DbType.String, depCode);
                database.AddInParameter(command, "@arrType", DbType.String, arrType);
                database.AddInParameter(command, "@arrCode", DbType.String, arrCode);
                // The using block disposes the reader even if reading throws.
                using (IDataReader data = database.ExecuteReader(command))
                {
                    while (data.Read())
                    {
                        Trip t = new Trip(data);
                        trips.Add(t);
                        Console.WriteLine(string.Format("Object returned: \r\n{0}", t));
                    }
                }
                time.Stop();

                Console.WriteLine(string.Format("Total query time: {0:F} ms\r\n", time.Elapsed.TotalMilliseconds));

                if (trips.Count == 0)
                    Console.WriteLine("No results found.");
                else
                    Console.WriteLine("{0} record(s) found.", trips.Count());

                // The list outlives each iteration, so without clearing, counts would accumulate
                // across queries.
                trips.Clear();
            }
        }
    }
}
