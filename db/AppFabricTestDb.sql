-- The project's database: run by sqlcmd on SQL Server, or given to stubs/SqlServer at its start.
CREATE TABLE Source (Id INT NOT NULL PRIMARY KEY, Color NVARCHAR(20) NOT NULL);
INSERT INTO Source (Id, Color) VALUES (7, 'Red');
INSERT INTO Source (Id, Color) VALUES (42, 'Blue');
INSERT INTO Source (Id, Color) VALUES (99, 'Green');
GO
