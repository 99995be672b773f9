// Example for the entities library: loads an airport/city file, builds a Trip from each comma separated
// row of a legacy file and a Market from a fixed-width row, and prints them.
using System;
using System.IO;
using AppFabricDemo.Entities;

namespace AppFabricDemo.Example
{
    class Program
    {
        static void Main(string[] args)
        {
            new AirportCity().LoadCityCodeData(args[0]);
            foreach (string row in File.ReadAllLines(args[1]))
                Console.WriteLine(new Trip(row));

            Market market = new Market(args[2]);
            Console.WriteLine("Market: {0:yyyy-MM-dd} from {1} {2} to {3} {4}", market.TripDate,
                market.OriginIndicator, market.OriginCode, market.DestinationIndicator, market.DestinationCode);
        }
    }
}
