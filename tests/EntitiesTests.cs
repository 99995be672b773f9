/*
 * Tests the entities on small inputs: an airport-to-city lookup loaded from a temporary file, a
 * Trip built from a comma separated row or from a data reader row, and a Market parsed from a
 * fixed-width row. The lookup is read through the type, so it is shared by all tests, and the Trip
 * test loads it before reading cities out of it.
 */
using System;
using System.Data;
using System.IO;
using AppFabricDemo.Entities;
using Xunit;

namespace AppFabricDemo.Tests
{
    public class EntitiesTests
    {
        /// <summary>
        /// Writes three city-and-airport lines, so two airports map to CHI. It returns the path so
        /// a caller can check that the file was closed.
        /// </summary>
        static string LoadCities()
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, new[] { "CHI ORD", "CHI MDW", "PHX PHX" });
            new AirportCity().LoadCityCodeData(path);
            return path;
        }

        [Fact]
        public void LoadCityCodeDataKeysTheAirportAndClosesTheFile()
        {
            string path = LoadCities();
            Assert.Equal(3, AirportCity.CITYCODE.Count);
            Assert.Equal("CHI", AirportCity.CITYCODE["MDW"]);
            // Opening with FileShare.None fails while any other handle is open, so this passes
            // only if loading closed the file.
            new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Fact]
        public void TripFromCommaSeparatedRowTakesCitiesFromTheLookup()
        {
            LoadCities();
            var trip = new Trip("AA1101,AA,1101,2010-12-01,ORD,SFO,12");
            Assert.Equal("1101", trip.FlightNumber);
            Assert.Equal(new DateTime(2010, 12, 1), trip.TripDate);
            Assert.Equal("CHI", trip.OriginCity);
            Assert.Equal("SFO", trip.DestinationCity);
            // SFO is not in the lookup and must come back as the destination city unchanged. A row
            // of six fields must throw exactly Exception, not a subtype.
            Assert.Throws<Exception>(() => new Trip("AA1101,AA,1101,2010-12-01,ORD,SFO"));
        }

        [Fact]
        public void MarketFromFixedWidthRow()
        {
            var market = new Market("20101201CCHI  APHX");
            Assert.Equal(new DateTime(2010, 12, 1), market.TripDate);
            Assert.Equal("C", market.OriginIndicator);
            Assert.Equal("CHI", market.OriginCode);
            Assert.Equal("A", market.DestinationIndicator);
            Assert.Equal("PHX", market.DestinationCode);
            // The row is an 8-character date, then an indicator and a 5-wide padded code for each
            // end, 18 characters in all; one character fewer must throw.
            Assert.Throws<ArgumentOutOfRangeException>(() => new Market("20101201CCHI  APH"));
        }

        [Fact]
        public void TripFromDataReaderLeavesNullColumnsAtDefault()
        {
            var table = new DataTable();
            foreach (string column in new[] { "TripKey", "CarrierCode", "FlightNum", "OriginAirport", "OriginCity", "DestinationAirport", "DestinationCity", "Availability" })
                table.Columns.Add(column, typeof(string));
            table.Columns.Add("TripDate", typeof(DateTime));
            // DataRow stores the null given for Availability as DBNull too, so both trailing
            // columns are database nulls.
            table.Rows.Add("AA1101", "AA", "1101", "ORD", "CHI", "PHX", "PHX", null, DBNull.Value);

            var reader = table.CreateDataReader();
            reader.Read();
            var trip = new Trip(reader);
            Assert.Equal("1101", trip.FlightNumber);
            Assert.Equal("CHI", trip.OriginCity);
            Assert.Null(trip.Availability);
            Assert.Equal(DateTime.MinValue, trip.TripDate);
        }
    }
}
