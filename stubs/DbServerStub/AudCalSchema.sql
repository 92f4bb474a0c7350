-- Stands in for the AudCal database behind the SDK helper's /sdk?func=dbquery endpoint: the
-- schema that the SDK's queries imply (AudCalDatabaseIo, AudCalDataBaseSync). Times are whole
-- seconds since GalneRo.Epoch. Every synced table has CreatedOn and LastModified; all have a
-- single key Id except EquipmentUsedInTests and MastoidCouplerResponseXref, whose key is their
-- two Ids. Models are unique on Name and EquipmentType (6 = audiometer), Manufacturers on Name.
-- The tables hold only the columns the code names.

CREATE TABLE SchemaInfo (SchemaVersion INTEGER NOT NULL);
INSERT INTO SchemaInfo (SchemaVersion) VALUES (1);

CREATE TABLE SyncHistory (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER,
    ForeignId TEXT NOT NULL, SyncTime INTEGER NOT NULL);

CREATE TABLE Manufacturers (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER,
    Name TEXT NOT NULL, UNIQUE (Name));

CREATE TABLE Models (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER,
    Name TEXT NOT NULL, EquipmentType INTEGER NOT NULL, UNIQUE (Name, EquipmentType));

CREATE TABLE Customers (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER,
    Name TEXT);

CREATE TABLE Locations (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER,
    CustomerId INTEGER, Name TEXT, Address1 TEXT, City TEXT, State TEXT, PostalCode TEXT,
    ContactName TEXT, ContactPhone TEXT, ContactEmail TEXT);

CREATE TABLE Meters (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER,
    ModelId INTEGER, ManufacturerId INTEGER);

CREATE TABLE Preamps (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER,
    ModelId INTEGER, ManufacturerId INTEGER);

CREATE TABLE Microphones (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER,
    ModelId INTEGER, ManufacturerId INTEGER);

CREATE TABLE Couplers (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER,
    ModelId INTEGER, ManufacturerId INTEGER);

CREATE TABLE Mastoids (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER,
    ModelId INTEGER, ManufacturerId INTEGER);

CREATE TABLE Calibrators (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER,
    ModelId INTEGER, ManufacturerId INTEGER);

CREATE TABLE Transducers (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER,
    ModelId INTEGER, ManufacturerId INTEGER);

CREATE TABLE Audiometers (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER,
    ModelId INTEGER, ManufacturerId INTEGER, LocationId INTEGER, SerialNumber TEXT,
    CalDueDate INTEGER, RecordStatus INTEGER NOT NULL DEFAULT 0);

CREATE TABLE MastoidCouplerResponseXref (MastoidId INTEGER NOT NULL, CouplerId INTEGER NOT NULL,
    CreatedOn INTEGER, LastModified INTEGER, PRIMARY KEY (MastoidId, CouplerId));

CREATE TABLE EquipmentUsedInTests (TestResultId INTEGER NOT NULL, EquipmentId INTEGER NOT NULL,
    CreatedOn INTEGER, LastModified INTEGER, PRIMARY KEY (TestResultId, EquipmentId));

CREATE TABLE Images (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER);

CREATE TABLE ReceiverSets (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER);

CREATE TABLE TestSuiteResults (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER);

CREATE TABLE Booths (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER);

CREATE TABLE FrequencyResults (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER);

CREATE TABLE DistortionResults (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER);

CREATE TABLE HearingLevelResults (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER);

CREATE TABLE LinearityResults (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER);

CREATE TABLE PulseResults (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER);

CREATE TABLE CrossTalkResults (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER);

CREATE TABLE FreqModulationResults (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER);

CREATE TABLE NarrowBandResults (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER);

CREATE TABLE BroadBandResults (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER);

CREATE TABLE SpeechResults (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER);

CREATE TABLE SpeechDistortionResults (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER);

CREATE TABLE BoothTestResults (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER);

CREATE TABLE RETSPLSaves (Id INTEGER PRIMARY KEY, CreatedOn INTEGER, LastModified INTEGER);
