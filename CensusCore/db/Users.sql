-- The users and contacts store (cenUsers). tPassword keeps the password as this build keeps encrypted values (base64 of its text).
CREATE TABLE tblUser (nID INT PRIMARY KEY, tUserName TEXT NOT NULL, tPassword TEXT, Accessible_To TEXT, tEmailName TEXT, E_mail_2 TEXT, E_mail_3 TEXT, E_mail_4 TEXT, E_mail_5 TEXT, Password_Reset_Token TEXT);
CREATE TABLE tblOptions (nID INT PRIMARY KEY, nUserID INT, nSetting INT, tValue TEXT);
-- tName is the location's full name, its chain of short names from the top joined by "\"; nLevel is a VNLocation.LevelEnum.
CREATE TABLE Location (nID INT PRIMARY KEY, tName TEXT, tShortName TEXT, nLevel INT, nParentID INT DEFAULT 0, nStatus INT, tCountry TEXT, tCity TEXT);
-- The departments (nType 1) and job roles (nType 2) users are given.
CREATE TABLE tblRoles (nID INT PRIMARY KEY, nType INT, tName TEXT);
CREATE TABLE tblWidget (nID INT PRIMARY KEY, tName TEXT, tDefinition TEXT);
-- Rows that restrict an object (nObjectID of table type nTableTypeID) to the users named; an object without rows is open to all.
CREATE TABLE tblObjectSecurity (nID INT PRIMARY KEY, nTableTypeID INT, nObjectID INT, nUserID INT);
