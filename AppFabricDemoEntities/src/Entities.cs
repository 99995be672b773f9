using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Data;

namespace AppFabricDemo.Entities
{
    // !! WARNING !!
    // For ease of understand these entity classes combine attributes and methods related to 3 database tables from TSQ2D
    // They are in no way representative of good Object Oriented design principles.

    public class Trip
    {
        string _TripKey;
        string _CarrierCode;
        string _FlightNumber;
        DateTime _TripDate;
        string _OriginAirport;
        string _DestinationAirport;
        string _OriginCity;
        string _DestinationCity;
        string _Availability;

        /// <summary>
        /// Default constructor, do not remove!
        /// </summary>
        /// 
        public Trip() { }

        // If you need to represent a new Trip in a database query, this constructor will be needed.
        /// <summary>
        /// Construct a new Trip object from an IDataReader
        /// </summary>
        /// <param name="rdr">IDataReader containing the expected columns to build a Trip Function</param>
        public Trip(IDataReader rdr)
        {
            // For each field check that it is a valid value to be parsed from the reader, then if it is, parse it.
            // If we didn't do this the constructor would fail if we tried to reference a null field.

            if (!rdr.IsDBNull(rdr.GetOrdinal("TripKey"))) //If the TripKey field does not hold a NULL from the database...
                TripKey = rdr.GetString(rdr.GetOrdinal("TripKey")); //...set the TripKey attribute for a new Trip object to the value from the db field.

            // GetOrdinal throws if a column is missing from the result set. A column holding NULL
            // leaves the property at its default: null for strings and DateTime.MinValue for
            // TripDate.
            if (!rdr.IsDBNull(rdr.GetOrdinal("CarrierCode")))
                CarrierCode = rdr.GetString(rdr.GetOrdinal("CarrierCode"));

            // The column is named FlightNum, not FlightNumber.
            if (!rdr.IsDBNull(rdr.GetOrdinal("FlightNum")))
                FlightNumber = rdr.GetString(rdr.GetOrdinal("FlightNum"));

            // GetDateTime and GetString require the column to hold that type already, since the
            // reader does no conversion.
            if (!rdr.IsDBNull(rdr.GetOrdinal("TripDate")))
                TripDate = rdr.GetDateTime(rdr.GetOrdinal("TripDate"));

            if (!rdr.IsDBNull(rdr.GetOrdinal("OriginAirport")))
                OriginAirport = rdr.GetString(rdr.GetOrdinal("OriginAirport"));

            if (!rdr.IsDBNull(rdr.GetOrdinal("OriginCity")))
                OriginCity = rdr.GetString(rdr.GetOrdinal("OriginCity"));

            if (!rdr.IsDBNull(rdr.GetOrdinal("DestinationAirport")))
                DestinationAirport = rdr.GetString(rdr.GetOrdinal("DestinationAirport"));

            if (!rdr.IsDBNull(rdr.GetOrdinal("DestinationCity")))
                DestinationCity = rdr.GetString(rdr.GetOrdinal("DestinationCity"));

            if (!rdr.IsDBNull(rdr.GetOrdinal("Availability")))
                Availability = rdr.GetString(rdr.GetOrdinal("Availability"));
        }

        // This constructor will get used to instantiate a trip from a comma separated row in a legacy file.
        /// <summary>
        /// Parses a comma seperated row into a Trip object
        /// </summary>
        /// <param name="commaSeperatedRow">A comma seperated row from a legacy file containing the correct number of columns to generate a Trip</param>
        public Trip(string commaSeperatedRow)
        {
            // The split has no quoting support, so a comma inside a field changes the column count
            // and the row is rejected below.
            string[] values = commaSeperatedRow.Split(new char[] { ',' });

            if (values.Length != 7)
                throw new Exception(string.Format("Comma seperated row did not contain the correct number of columns: {0}", commaSeperatedRow));

            TripKey = values[0];
            CarrierCode = values[1];
            FlightNumber = values[2];
            // Parsing uses the current culture, so the same text can give a different date, or a
            // FormatException, on another machine.
            TripDate = DateTime.Parse(values[3]);
            OriginAirport = values[4];
            DestinationAirport = values[5];
            Availability = values[6];

            // This is a hack just to address the fact that the legacy files contain airport codes rather than city codes.
            if (AirportCity.CITYCODE.ContainsKey(OriginAirport))
            {
                //If the AirportCity CITYCODE dictionary contains a pair which equals the OriginAirport attribute
                OriginCity = AirportCity.CITYCODE[OriginAirport];
                //set the OriginCity attribute equal to the value OriginAirport pair in CITYCODE
            }
            else
            {
                OriginCity = OriginAirport;
            }

            if (AirportCity.CITYCODE.ContainsKey(DestinationAirport))
            {
                DestinationCity = AirportCity.CITYCODE[DestinationAirport];
            }
            else
            {
                DestinationCity = DestinationAirport;
            }
        }

        /// <summary>
        /// Unique TripKey
        /// </summary>
        public string TripKey
        {
            get { return _TripKey; }
            set { _TripKey = value; }
        }

        /// <summary>
        /// Airline Carrier Code
        /// </summary>
        public string CarrierCode
        {
            get { return _CarrierCode; }
            set { _CarrierCode = value; }
        }

        /// <summary>
        /// Flight Number
        /// </summary>
        public string FlightNumber
        {
            get { return _FlightNumber; }
            set { _FlightNumber = value; }
        }

        /// <summary>
        /// Date of the flight.
        /// </summary>
        public DateTime TripDate
        {
            get { return _TripDate; }
            set { _TripDate = value; }
        }

        /// <summary>
        /// Origin airport indicator. 
        /// </summary>
        public string OriginAirport
        {
            get { return _OriginAirport; }
            set { _OriginAirport = value; }
        }

        /// <summary>
        /// Destination airport indicator. 
        /// </summary>
        public string DestinationAirport
        {
            get { return _DestinationAirport; }
            set { _DestinationAirport = value; }
        }

        /// <summary>
        /// Origin city indicator. 
        /// </summary>
        public string OriginCity
        {
            get { return _OriginCity; }
            set { _OriginCity = value; }
        }

        /// <summary>
        /// Destination city indicator. 
        /// </summary>
        public string DestinationCity
        {
            get { return _DestinationCity; }
            set { _DestinationCity = value; }
        }

        /// <summary>
        /// Number of seats available on flight. 
        /// </summary>
        public string Availability
        {
            get { return _Availability; }
            set { _Availability = value; }
        }

        /// <summary>
        /// Prints all fields in this instance of Trip to a string suitable for debugging.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder s = new StringBuilder();
            s.AppendFormat("{0}: {1}\r\n", "TripKey", this.TripKey);
            s.AppendFormat("{0}: {1}\r\n", "CarrierCode", this.CarrierCode);
            s.AppendFormat("{0}: {1}\r\n", "FlightNumber", this.FlightNumber);
            // TripDate is formatted with the current culture.
            s.AppendFormat("{0}: {1}\r\n", "TripDate", this.TripDate);
            s.AppendFormat("{0}: {1}\r\n", "OriginAirport", this.OriginAirport);
            s.AppendFormat("{0}: {1}\r\n", "OriginCity", this.OriginCity);
            s.AppendFormat("{0}: {1}\r\n", "DestinationAirport", this.DestinationAirport);
            s.AppendFormat("{0}: {1}\r\n", "DestinationCity", this.DestinationCity);
            s.AppendFormat("{0}: {1}\r\n", "Availability", this.Availability);
            return s.ToString();
        }
    }

    /// <summary>
    /// Built either through property setters or from one fixed-width row. The indicator fields are
    /// kept as single raw characters.
    /// </summary>
    public class Market
    {
        DateTime _TripDate;
        string _OriginIndicator;
        string _OriginCode;
        string _DestinationIndicator;
        string _DestinationCode;

        public Market()
        {
        }

        public DateTime TripDate
        {
            get { return _TripDate; }
            set { _TripDate = value; }
        }

        public string OriginIndicator
        {
            get { return _OriginIndicator; }
            set { _OriginIndicator = value; }
        }

        public string OriginCode
        {
            get { return _OriginCode; }
            set { _OriginCode = value; }
        }

        public string DestinationIndicator
        {
            get { return _DestinationIndicator; }
            set { _DestinationIndicator = value; }
        }

        public string DestinationCode
        {
            get { return _DestinationCode; }
            set { _DestinationCode = value; }
        }

        public Market(string fixedLengthRow)
        {
            // The row is fixed-width and must be at least 18 characters. Characters 0-3, 4-5 and
            // 6-7 are joined into a dashed form, so "yyyyMMdd" becomes "yyyy-MM-dd" before
            // parsing. A shorter row throws ArgumentOutOfRangeException, and a non-numeric date
            // throws FormatException.
            TripDate = DateTime.Parse(fixedLengthRow.Substring(0, 4) + "-" + fixedLengthRow.Substring(4, 2) + "-" + fixedLengthRow.Substring(6, 2));
            OriginIndicator = fixedLengthRow.Substring(8, 1);
            // The origin code takes up 5 characters (9-13) and is trimmed of padding. The
            // destination code below is a fixed 3 characters (15-17) and is not trimmed.
            OriginCode = fixedLengthRow.Substring(9, 5).Trim();
            DestinationIndicator = fixedLengthRow.Substring(14, 1);
            DestinationCode = fixedLengthRow.Substring(15, 3);
        }
    }


    /// <summary>
    /// The lookup is static, so it is shared by every instance and by Trip's parsing.
    /// </summary>
    public class AirportCity
    {
        // This dictionary is basically a lookup for an Airport Code to City Code.

        public static Dictionary<string, string> CITYCODE = new Dictionary<string, string>();

        public void LoadCityCodeData(string PathToCityCodeData)
        {
            // Store all city data in a dictionary so that we can access it easily
            CITYCODE = new Dictionary<string, string>();

            string cityCode;
            string airportCode;

            using (StreamReader reader = File.OpenText(PathToCityCodeData))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    cityCode = line.Substring(0, 3);
                    airportCode = line.Substring(4, 3);

                    // Each line is the city code, a space and the airport code, so it must be at
                    // least 7 characters long. The airport is the key; an airport that appears twice
                    // makes Add throw ArgumentException and stops the load part way.
                    CITYCODE.Add(airportCode, cityCode);
                }
            }
        }
    }
}
