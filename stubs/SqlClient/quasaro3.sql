-- Stand-in for the QuasaRo 3 SQL Server database (see README, "Stand-ins"): the tables and
-- columns that QuasaRo.Export.Core's queries read, plus their keys, as a PostgreSQL schema "dbo".
CREATE SCHEMA dbo;

CREATE TABLE dbo.IS_Albums (
    Album_id integer PRIMARY KEY,
    AlbumName varchar(255) NOT NULL,
    ParentAlbumId integer REFERENCES dbo.IS_Albums (Album_id)
);

CREATE TABLE dbo.IS_DataObjects (
    DataObject_id integer PRIMARY KEY,
    Album_id integer REFERENCES dbo.IS_Albums (Album_id),
    Name varchar(255),
    Path varchar(1024),
    DateAdded timestamp
);

CREATE TABLE dbo.IS_MetaData (
    MetaData_id integer PRIMARY KEY,
    MetaData varchar(255) NOT NULL
);

CREATE TABLE dbo.IS_MetaDataLinkDataObjects (
    DataObject_id integer NOT NULL REFERENCES dbo.IS_DataObjects (DataObject_id),
    MetaData_id integer NOT NULL REFERENCES dbo.IS_MetaData (MetaData_id),
    MetaDataValue text,
    PRIMARY KEY (DataObject_id, MetaData_id)
);
