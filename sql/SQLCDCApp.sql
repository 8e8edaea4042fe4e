-- The SQLCDCApp database that SQLCDCIDLoader reads and writes, on the source server.
CREATE DATABASE SQLCDCApp;
GO
USE SQLCDCApp;
GO
CREATE SCHEMA sqlcdcapp;
GO
-- One row a job; the loader reads the first row with its SQLJobID and Enabled = 1.
-- password holds the encrypted password of userid on the destination server.
CREATE TABLE sqlcdcapp.connection_details (
    cnid int IDENTITY(1,1) PRIMARY KEY,
    srcserver nvarchar(128) NOT NULL,
    destserver nvarchar(128) NOT NULL,
    srcdb nvarchar(128) NOT NULL,
    destdb nvarchar(128) NOT NULL,
    srctable nvarchar(257) NOT NULL,
    desttable nvarchar(257) NOT NULL,
    userid nvarchar(128) NULL,
    password nvarchar(256) NULL,
    SQLJobID nvarchar(128) NOT NULL,
    Enabled bit NOT NULL
);
GO
-- One row a run, in the order of the loader's INSERT ... VALUES. srclaststartlsn is the hex text
-- of the last LSN applied, e.g. 0X0000002A000001F80003.
CREATE TABLE sqlcdcapp.IDLoad (
    captureinstance nvarchar(128) NOT NULL,
    srclaststartlsn varchar(22) NULL,
    srclastsyncdate datetime NOT NULL,
    loginname nvarchar(128) NOT NULL,
    SQLJobID nvarchar(128) NOT NULL,
    insertedrows int NOT NULL,
    deletedrows int NOT NULL,
    updatedrows int NOT NULL
);
GO
