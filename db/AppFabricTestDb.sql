-- The project's database: run by sqlcmd on SQL Server, or given to stubs/SqlServer at its start.
CREATE TABLE Source (Id INT NOT NULL PRIMARY KEY, Color NVARCHAR(20) NOT NULL);
INSERT INTO Source (Id, Color) VALUES (7, 'Red');
INSERT INTO Source (Id, Color) VALUES (42, 'Blue');
INSERT INTO Source (Id, Color) VALUES (99, 'Green');
GO
CREATE TABLE Trips (
    TripKey NVARCHAR(20) NOT NULL PRIMARY KEY,
    CarrierCode NVARCHAR(3) NOT NULL,
    FlightNum NVARCHAR(5) NOT NULL,
    TripDate DATETIME NOT NULL,
    OriginAirport NVARCHAR(3) NOT NULL,
    OriginCity NVARCHAR(3) NOT NULL,
    DestinationAirport NVARCHAR(3) NOT NULL,
    DestinationCity NVARCHAR(3) NOT NULL,
    Availability NVARCHAR(3) NOT NULL);
INSERT INTO Trips (TripKey, CarrierCode, FlightNum, TripDate, OriginAirport, OriginCity, DestinationAirport, DestinationCity, Availability) VALUES
    ('AA1101-20101201', 'AA', '1101', '20101201', 'ORD', 'CHI', 'PHX', 'PHX', '12'),
    ('UA1202-20101201', 'UA', '1202', '20101201', 'ORD', 'CHI', 'PHX', 'PHX', '3'),
    ('WN1303-20101201', 'WN', '1303', '20101201', 'MDW', 'CHI', 'PHX', 'PHX', '30'),
    ('AA1404-20101201', 'AA', '1404', '20101201', 'PHX', 'PHX', 'ORD', 'CHI', '8'),
    ('WN1505-20101201', 'WN', '1505', '20101201', 'PHX', 'PHX', 'MDW', 'CHI', '21'),
    ('AA2101-20101202', 'AA', '2101', '20101202', 'ORD', 'CHI', 'PHX', 'PHX', '17'),
    ('WN2202-20101202', 'WN', '2202', '20101202', 'MDW', 'CHI', 'LAX', 'LAX', '9'),
    ('UA3101-20101203', 'UA', '3101', '20101203', 'LAX', 'LAX', 'ORD', 'CHI', '5');
GO
-- The trips of one date whose origin matches an airport (A) or city (C) code, and likewise the destination.
CREATE PROCEDURE SelectFlightsByMarket
    @marketDate NVARCHAR(8), @depType NVARCHAR(1), @depCode NVARCHAR(5), @arrType NVARCHAR(1), @arrCode NVARCHAR(3)
AS
SELECT TripKey, CarrierCode, FlightNum, TripDate, OriginAirport, OriginCity, DestinationAirport, DestinationCity, Availability
FROM Trips
WHERE TripDate = @marketDate
    AND ((@depType = 'A' AND OriginAirport = RTRIM(@depCode)) OR (@depType = 'C' AND OriginCity = RTRIM(@depCode)))
    AND ((@arrType = 'A' AND DestinationAirport = RTRIM(@arrCode)) OR (@arrType = 'C' AND DestinationCity = RTRIM(@arrCode)))
ORDER BY TripKey;
GO
