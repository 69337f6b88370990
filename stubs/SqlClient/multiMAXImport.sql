-- Stand-in for the multiMAXImport database of the AMAG import service, on MariaDB: the tables the
-- Amag connector writes its import rows to and polls, with a login for it.
-- Load it with:  mysql < stubs/SqlClient/multiMAXImport.sql
DROP DATABASE IF EXISTS multiMAXImport;
CREATE DATABASE multiMAXImport;
USE multiMAXImport;

CREATE TABLE DataImportTable (
    RecordCount INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    CardNumber VARCHAR(32) NULL,
    AccessCodeID INT NULL,
    EmployeeReference VARCHAR(64) NULL,
    FirstName VARCHAR(64) NULL,
    InitLet VARCHAR(64) NULL,
    LastName VARCHAR(64) NULL,
    ActiveDate DATETIME NULL,
    ExpiryDate DATETIME NULL,
    PIN VARCHAR(16) NULL,
    RecordRequest INT NOT NULL,
    ImportNow INT NOT NULL,
    RecordStatus INT NOT NULL
);

CREATE TABLE VisitorDataImportTable (
    RecordCount INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    CardNumber VARCHAR(32) NULL,
    AccessCodeID INT NULL,
    FirstName VARCHAR(64) NULL,
    InitLet VARCHAR(64) NULL,
    LastName VARCHAR(64) NULL,
    ActiveDate DATETIME NULL,
    ExpiryDate DATETIME NULL,
    PIN VARCHAR(16) NULL,
    RecordRequest INT NOT NULL,
    ImportNow INT NOT NULL,
    RecordStatus INT NOT NULL
);

CREATE TABLE MessageTable (
    RecordStatus INT NOT NULL PRIMARY KEY,
    Message VARCHAR(255) NOT NULL
);

INSERT INTO MessageTable (RecordStatus, Message) VALUES
    (0, 'Waiting for import'),
    (1, 'Record imported'),
    (2, 'Access code does not exist');

CREATE TABLE AccessCodeTable (
    AccessCodeID INT NOT NULL PRIMARY KEY,
    AccessCodeName VARCHAR(64) NOT NULL
);

INSERT INTO AccessCodeTable (AccessCodeID, AccessCodeName) VALUES
    (1, 'All Doors'),
    (2, 'Lobby'),
    (3, 'Car Park');

-- A row that names an access code the system does not hold is marked with error status 2.
DELIMITER //
CREATE TRIGGER CheckCardholderAccessCode BEFORE INSERT ON DataImportTable FOR EACH ROW
BEGIN
    IF NEW.AccessCodeID IS NOT NULL AND NOT EXISTS (SELECT 1 FROM AccessCodeTable WHERE AccessCodeID = NEW.AccessCodeID) THEN
        SET NEW.RecordStatus = 2;
    END IF;
END//
CREATE TRIGGER CheckVisitorAccessCode BEFORE INSERT ON VisitorDataImportTable FOR EACH ROW
BEGIN
    IF NEW.AccessCodeID IS NOT NULL AND NOT EXISTS (SELECT 1 FROM AccessCodeTable WHERE AccessCodeID = NEW.AccessCodeID) THEN
        SET NEW.RecordStatus = 2;
    END IF;
END//
DELIMITER ;

CREATE OR REPLACE USER 'amag'@'localhost' IDENTIFIED BY 'amag-import';
CREATE OR REPLACE USER 'amag'@'127.0.0.1' IDENTIFIED BY 'amag-import';
GRANT ALL ON multiMAXImport.* TO 'amag'@'localhost';
GRANT ALL ON multiMAXImport.* TO 'amag'@'127.0.0.1';
