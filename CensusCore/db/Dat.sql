-- A project's data store (cenDat): its records, their sub-records, its field definitions and stored queries.
CREATE TABLE tblDts (nID INT PRIMARY KEY, tTitle TEXT, Serial_Number TEXT, Asset_Tag TEXT, Asset_Location INT, tDescription TEXT, tSender TEXT, dReceived TEXT,
 AccessToken TEXT, RefreshToken TEXT, TokenURL TEXT, ClientID TEXT, ClientSecret TEXT, Method TEXT, Domain TEXT, HostName TEXT, Port INT, Username TEXT, Password TEXT,
 AssetType INT, ExternalID TEXT, ExternalID_Excel TEXT, ExternalID_VecDiscovery TEXT, Source_Type INT, Source_Name TEXT, Last_Imported_Date TEXT, Last_Imported_Time TEXT,
 IntegrationSource INT, Organization TEXT, Notes TEXT, Organizational_Unit TEXT, State INT,
 First_Name TEXT, Last_Name TEXT, Email TEXT, LogonName TEXT, Location TEXT, Department TEXT, JobTitle TEXT, Category INT, ExternalID_PowerSchool TEXT, Homeroom_Teacher TEXT, Groups TEXT,
 SourceSystem INT, EntityType INT, Enabled INT, TenantID TEXT, SecretKey TEXT, ServiceURL TEXT, Source_Filter_1 TEXT, Source_Filter_2 TEXT, MaxToProcess INT, UniqueFields TEXT,
 ImportNewItemsAndSync INT, Log TEXT, EntitiesToSynchronize TEXT, Planned_End_Date TEXT, Total_Processed INT, Total_Added INT, Total_Synchronized INT, Total_Errors INT,
 Total_Processed2 INT, Total_Added2 INT, Total_Synchronized2 INT, LastImportedItem TEXT, LastRun TEXT, Interval INT, MaximumItems INT, TypesToImport_PowerSchool TEXT, TypesToImport_OneRoster TEXT);
-- Each change of a record's field (a row per field written by DtsRecord.Update).
CREATE TABLE tblHistory (nID INTEGER PRIMARY KEY, nRecordID INT, nFieldID INT, tValue TEXT, tNotes TEXT, dTimeStamp TEXT);
CREATE TABLE tblAttachments (nCompositeID INT PRIMARY KEY, nID INT, nAttachmentID INT, tAttachments TEXT, tURL TEXT, nSource INT, dAddedDate TEXT, nCategory INT);
-- The field definitions the engine serves as CMqField; nDataStoreType is a cenDataStoreType (1 = this store).
-- nDataType is a VNDBUtils.DataType (0 Text, 1 Number, 2 Date, 3 Choice, 4 MultiChoice); a choice field's
-- tChoices lists its values, each "ID|Name|alias|alias", separated by ";".
CREATE TABLE tblFields (nID INT PRIMARY KEY, tFieldName TEXT, tCaption TEXT, tGlobalID TEXT, tTableName TEXT, nDataStoreType INT DEFAULT 1, tWhere TEXT DEFAULT '',
 nDataType INT DEFAULT 0, tChoices TEXT);
CREATE TABLE tblSystemCustomQueries (nID INT PRIMARY KEY, tCaption TEXT, nDefaultSort INT, nDefaultLayout INT, tWhere TEXT);
INSERT INTO tblFields (nID, tFieldName, tCaption, tGlobalID, tTableName) VALUES
 (1, 'nID', 'ID', 'ID', 'tblDts'),
 (2, 'tTitle', 'Title', 'Title', 'tblDts'),
 (3, 'Serial_Number', 'Serial Number', 'Serial Number', 'tblDts'),
 (4, 'Asset_Tag', 'Asset Tag', 'Asset Tag', 'tblDts'),
 (5, 'Asset_Location', 'Location', 'Asset Location', 'tblDts'),
 (6, 'tDescription', 'Description', 'Description', 'tblDts'),
 (7, 'tSender', 'Sender', 'Sender', 'tblDts'),
 (8, 'dReceived', 'Received', 'Received Date', 'tblDts'),
 (20, 'nCompositeID', 'Attachments', 'Attachments List', 'tblAttachments'),
 (21, 'nAttachmentID', 'Attachment ID', 'Attachment - ID', 'tblAttachments'),
 (22, 'tAttachments', 'File', 'Attachments', 'tblAttachments'),
 (23, 'tURL', 'URL', 'Attachment - URL', 'tblAttachments'),
 (24, 'nSource', 'Source', 'Attachment - Source', 'tblAttachments'),
 (25, 'dAddedDate', 'Added', 'Attachment - Added Date', 'tblAttachments'),
 (26, 'nCategory', 'Category', 'Attachment - Category', 'tblAttachments'),
 (40, 'AccessToken', 'Access Token', 'AccessToken', 'tblDts'),
 (41, 'RefreshToken', 'Refresh Token', 'RefreshToken', 'tblDts'),
 (42, 'TokenURL', 'Token URL', 'TokenURL', 'tblDts'),
 (43, 'ClientID', 'Client ID', 'ClientID', 'tblDts'),
 (44, 'ClientSecret', 'Client Secret', 'ClientSecret', 'tblDts'),
 (45, 'Method', 'Method', 'Method', 'tblDts'),
 (46, 'Domain', 'Domain', 'Domain', 'tblDts'),
 (47, 'HostName', 'Host Name', 'HostName', 'tblDts'),
 (48, 'Port', 'Port', 'Port', 'tblDts'),
 (49, 'Username', 'Username', 'Username', 'tblDts'),
 (50, 'Password', 'Password', 'Password', 'tblDts');
INSERT INTO tblFields (nID, tFieldName, tCaption, tGlobalID, tTableName, nDataType) VALUES
 (60, 'AssetType', 'Asset Type', 'AssetType', 'tblDts', 1),
 (61, 'ExternalID', 'External ID', 'ExternalID', 'tblDts', 0),
 (62, 'ExternalID_Excel', 'External ID (Excel)', 'ExternalID_Excel', 'tblDts', 0),
 (63, 'ExternalID_VecDiscovery', 'External ID (Discovery)', 'ExternalID_VecDiscovery', 'tblDts', 0),
 (64, 'Source_Type', 'Source Type', 'Source_Type', 'tblDts', 1),
 (65, 'Source_Name', 'Source Name', 'Source_Name', 'tblDts', 0),
 (66, 'Last_Imported_Date', 'Last Imported Date', 'Last_Imported_Date', 'tblDts', 2),
 (67, 'Last_Imported_Time', 'Last Imported Time', 'Last_Imported_Time', 'tblDts', 2),
 (68, 'IntegrationSource', 'Integration Source', 'IntegrationSource', 'tblDts', 1),
 (69, 'Organization', 'Organization', 'Organization', 'tblDts', 1),
 (70, 'Notes', 'Notes', 'Notes', 'tblDts', 0),
 (71, 'Organizational_Unit', 'Organizational Unit', 'Organizational_Unit', 'tblDts', 0),
 (72, 'State', 'State', 'State', 'tblDts', 1),
 (80, 'First_Name', 'First Name', 'First_Name', 'tblDts', 0),
 (81, 'Last_Name', 'Last Name', 'Last_Name', 'tblDts', 0),
 (82, 'Email', 'E-mail', 'Email', 'tblDts', 0),
 (83, 'LogonName', 'Logon Name', 'LogonName', 'tblDts', 0),
 (84, 'Location', 'Location', 'Location', 'tblDts', 1),
 (85, 'Department', 'Department', 'Department', 'tblDts', 0),
 (86, 'JobTitle', 'Job Title', 'JobTitle', 'tblDts', 0),
 (87, 'Category', 'Category', 'Category', 'tblDts', 1),
 (88, 'ExternalID_PowerSchool', 'External ID (PowerSchool)', 'ExternalID_PowerSchool', 'tblDts', 0),
 (89, 'Homeroom_Teacher', 'Homeroom Teacher', 'Homeroom_Teacher', 'tblDts', 0),
 (90, 'Groups', 'Groups', 'Groups', 'tblDts', 4),
 (100, 'SourceSystem', 'Source System', 'SourceSystem', 'tblDts', 1),
 (101, 'EntityType', 'Entity Type', 'EntityType', 'tblDts', 1),
 (102, 'Enabled', 'Enabled', 'Enabled', 'tblDts', 1),
 (103, 'TenantID', 'Tenant ID', 'TenantID', 'tblDts', 0),
 (104, 'SecretKey', 'Secret Key', 'SecretKey', 'tblDts', 0),
 (105, 'ServiceURL', 'Service URL', 'ServiceURL', 'tblDts', 0),
 (106, 'Source_Filter_1', 'Source Filter 1', 'Source_Filter_1', 'tblDts', 0),
 (107, 'Source_Filter_2', 'Source Filter 2', 'Source_Filter_2', 'tblDts', 0),
 (108, 'MaxToProcess', 'Max To Process', 'MaxToProcess', 'tblDts', 1),
 (109, 'UniqueFields', 'Unique Fields', 'UniqueFields', 'tblDts', 0),
 (110, 'ImportNewItemsAndSync', 'Import New Items And Sync', 'ImportNewItemsAndSync', 'tblDts', 1),
 (111, 'Log', 'Log', 'Log', 'tblDts', 0),
 (112, 'EntitiesToSynchronize', 'Entities To Synchronize', 'EntitiesToSynchronize', 'tblDts', 4),
 (114, 'Planned_End_Date', 'Planned End Date', 'Planned_End_Date', 'tblDts', 2),
 (115, 'Total_Processed', 'Total Processed', 'Total_Processed', 'tblDts', 1),
 (116, 'Total_Added', 'Total Added', 'Total_Added', 'tblDts', 1),
 (117, 'Total_Synchronized', 'Total Synchronized', 'Total_Synchronized', 'tblDts', 1),
 (118, 'Total_Errors', 'Total Errors', 'Total_Errors', 'tblDts', 1),
 (119, 'Total_Processed2', 'Total Processed 2', 'Total_Processed2', 'tblDts', 1),
 (120, 'Total_Added2', 'Total Added 2', 'Total_Added2', 'tblDts', 1),
 (121, 'Total_Synchronized2', 'Total Synchronized 2', 'Total_Synchronized2', 'tblDts', 1),
 (122, 'LastImportedItem', 'Last Imported Item', 'LastImportedItem', 'tblDts', 0),
 (123, 'LastRun', 'Last Run', 'LastRun', 'tblDts', 2),
 (124, 'Interval', 'Interval', 'Interval', 'tblDts', 1),
 (125, 'MaximumItems', 'Maximum Items', 'MaximumItems', 'tblDts', 1),
 (126, 'TypesToImport_PowerSchool', 'Types To Import (PowerSchool)', 'TypesToImport_PowerSchool', 'tblDts', 4),
 (127, 'TypesToImport_OneRoster', 'Types To Import (OneRoster)', 'TypesToImport_OneRoster', 'tblDts', 4);
-- The rule's import files: attachments kept in the folder of the field's global ID.
INSERT INTO tblFields (nID, tFieldName, tCaption, tGlobalID, tTableName) VALUES (113, 'nCompositeID', 'Import Files', 'ImportFiles', 'tblAttachments');
UPDATE tblFields SET tChoices = '1|Students|student|pupil;2|Teachers|teacher' WHERE nID = 90;
UPDATE tblFields SET tChoices = '1|Computers;8|Users;99|EntraComputers' WHERE nID = 112;
UPDATE tblFields SET tChoices = '1|Students;2|Staff' WHERE nID IN (126, 127);
-- The project's mailboxes: tPassword as this build keeps encrypted values (base64 of its text); the UID of the last mail made a record.
CREATE TABLE tblMailIntegrations (nID INT PRIMARY KEY, tName TEXT, tEMailAddress TEXT, tMailbox TEXT, tPassword TEXT, tHostname TEXT, nPort INT, bEnabled INT DEFAULT 1,
 nConfigurationItemID INT DEFAULT 0, nLastProcessedEmailUID INT DEFAULT 0, dTimeStamp TEXT);
-- One row for each mail a mailbox's pass has seen: tStatus 'Processed' (nRecordID is the record made) or 'Failed'.
CREATE TABLE tblMailHistory (nID INT PRIMARY KEY, nIntegrationID INT, nUID INT, tStatus TEXT, nRecordID INT, dProcessed TEXT);
-- The service pass's schedules and user maintenance.
ALTER TABLE tblDts ADD COLUMN UseLocalConnector INT;
ALTER TABLE tblDts ADD COLUMN Change_the_Status_of_the_User_to INT;
ALTER TABLE tblDts ADD COLUMN RunNow INT;
ALTER TABLE tblDts ADD COLUMN Needs_Attention_Not_Seen_Recently INT;
INSERT INTO tblFields (nID, tFieldName, tCaption, tGlobalID, tTableName, nDataType) VALUES (180, 'UseLocalConnector', 'Use Local Connector', 'UseLocalConnector', 'tblDts', 1),
 (181, 'Change_the_Status_of_the_User_to', 'Change the Status of the User to', 'Change_the_Status_of_the_User_to', 'tblDts', 1), (182, 'RunNow', 'Run Now', 'RunNow', 'tblDts', 1),
 (183, 'Needs_Attention_Not_Seen_Recently', 'Needs Attention: Not Seen Recently', 'Needs_Attention_Not_Seen_Recently', 'tblDts', 1);
-- An MS-Graph import rule's app-only token (stored by the web app's MSAuth/SetupAuthentication) and when it expires.
ALTER TABLE tblDts ADD COLUMN Configuration TEXT;
ALTER TABLE tblDts ADD COLUMN ExpirationDate TEXT;
INSERT INTO tblFields (nID, tFieldName, tCaption, tGlobalID, tTableName, nDataType) VALUES (130, 'Configuration', 'Configuration', 'Configuration', 'tblDts', 0);
INSERT INTO tblFields (nID, tFieldName, tCaption, tGlobalID, tTableName, nDataType) VALUES (131, 'ExpirationDate', 'Expiration Date', 'ExpirationDate', 'tblDts', 2);
-- The user account (its ID) an asset is assigned to.
ALTER TABLE tblDts ADD COLUMN AssignedUser INT;
INSERT INTO tblFields (nID, tFieldName, tCaption, tGlobalID, tTableName, nDataType) VALUES (132, 'AssignedUser', 'Assigned User', 'AssignedUser', 'tblDts', 1);
-- The web app's record API (fields 150-173): asset status (1 checked in, 2 checked out, 3 in repair; a new asset is
-- checked in), allocation, audits, containers, locations of devices; user details; mail fields of configuration items.
ALTER TABLE tblDts ADD COLUMN Status INT DEFAULT 1;
ALTER TABLE tblDts ADD COLUMN Allocated_To_Person INT;
ALTER TABLE tblDts ADD COLUMN LastAudit TEXT;
ALTER TABLE tblDts ADD COLUMN User_Confirmation TEXT;
ALTER TABLE tblDts ADD COLUMN UIDAcceptAsset TEXT;
ALTER TABLE tblDts ADD COLUMN ToDoActions TEXT;
ALTER TABLE tblDts ADD COLUMN ActionOnAssignmentLimit INT;
ALTER TABLE tblDts ADD COLUMN Send_For_Repair INT;
ALTER TABLE tblDts ADD COLUMN Track_As INT;
ALTER TABLE tblDts ADD COLUMN Location_Latitude REAL;
ALTER TABLE tblDts ADD COLUMN Location_Longitude REAL;
ALTER TABLE tblDts ADD COLUMN Primary_User TEXT;
ALTER TABLE tblDts ADD COLUMN Model TEXT;
ALTER TABLE tblDts ADD COLUMN Manufacturer TEXT;
ALTER TABLE tblDts ADD COLUMN Container INT;
ALTER TABLE tblDts ADD COLUMN Asset_Class_ID INT;
ALTER TABLE tblDts ADD COLUMN Lunch_ID TEXT;
ALTER TABLE tblDts ADD COLUMN Grade_Level TEXT;
ALTER TABLE tblDts ADD COLUMN DisplayPic TEXT;
ALTER TABLE tblDts ADD COLUMN NumberOfRepairs INT;
ALTER TABLE tblDts ADD COLUMN MailClientID TEXT;
ALTER TABLE tblDts ADD COLUMN MailSecret TEXT;
ALTER TABLE tblDts ADD COLUMN Scope TEXT;
INSERT INTO tblFields (nID, tFieldName, tCaption, tGlobalID, tTableName, nDataType) VALUES
 (150, 'Status', 'Status', 'Status', 'tblDts', 3), (151, 'Allocated_To_Person', 'Allocated To', 'Allocated_To_Person', 'tblDts', 1),
 (152, 'LastAudit', 'Last Audit', 'LastAudit', 'tblDts', 2), (153, 'User_Confirmation', 'User Confirmation', 'User_Confirmation', 'tblDts', 2),
 (154, 'UIDAcceptAsset', 'Accept Asset UID', 'UIDAcceptAsset', 'tblDts', 0), (155, 'ToDoActions', 'To Do Actions', 'ToDoActions', 'tblDts', 0),
 (156, 'ActionOnAssignmentLimit', 'Action On Assignment Limit', 'ActionOnAssignmentLimit', 'tblDts', 1), (157, 'Send_For_Repair', 'Send For Repair', 'Send_For_Repair', 'tblDts', 1),
 (158, 'Track_As', 'Track As', 'Track_As', 'tblDts', 1), (159, 'Location_Latitude', 'Latitude', 'Location_Latitude', 'tblDts', 1),
 (160, 'Location_Longitude', 'Longitude', 'Location_Longitude', 'tblDts', 1), (161, 'Primary_User', 'Primary User', 'Primary_User', 'tblDts', 0),
 (162, 'Model', 'Model', 'Model', 'tblDts', 0), (163, 'Manufacturer', 'Manufacturer', 'Manufacturer', 'tblDts', 0),
 (164, 'Container', 'Container', 'Container', 'tblDts', 1), (165, 'Asset_Class_ID', 'Asset Class', 'Asset_Class_ID', 'tblDts', 1),
 (167, 'Lunch_ID', 'Lunch ID', 'Lunch_ID', 'tblDts', 0), (168, 'Grade_Level', 'Grade Level', 'Grade_Level', 'tblDts', 0),
 (169, 'DisplayPic', 'Picture', 'DisplayPic', 'tblDts', 0), (170, 'NumberOfRepairs', 'Number Of Repairs', 'NumberOfRepairs', 'tblDts', 1),
 (171, 'MailClientID', 'Mail Client ID', 'MailClientID', 'tblDts', 0), (172, 'MailSecret', 'Mail Secret', 'MailSecret', 'tblDts', 0),
 (173, 'Scope', 'Scope', 'Scope', 'tblDts', 0);
UPDATE tblFields SET tChoices = '1|Checked In;2|Checked Out;3|In Repair' WHERE nID = 150;
-- The columns of the lists' layouts, the fields of their sorts, and the actions of the rules (each sets a field's value).
CREATE TABLE tblListLayouts (nLayoutID INT, nOrder INT, nFieldID INT, tTitle TEXT, nWidth INT, nAlign INT DEFAULT 0);
CREATE TABLE tblListSorts (nSortID INT, nOrder INT, nFieldID INT, bDescending INT DEFAULT 0);
CREATE TABLE tblRuleActions (nRuleID INT, nOrder INT, nFieldID INT, tValue TEXT);
-- Google integrations (fields 200-202): what was done to an asset's device, an integration's user search terms and its
-- OU of lost devices; and when a field's choices were last imported (the Google OUs of Organizational_Unit).
ALTER TABLE tblDts ADD COLUMN ActivityLog TEXT;
ALTER TABLE tblDts ADD COLUMN Filter TEXT;
ALTER TABLE tblDts ADD COLUMN LostOU TEXT;
ALTER TABLE tblFields ADD COLUMN dChoicesImported TEXT;
INSERT INTO tblFields (nID, tFieldName, tCaption, tGlobalID, tTableName, nDataType) VALUES
 (200, 'ActivityLog', 'Activity Log', 'ActivityLog', 'tblDts', 9), (201, 'Filter', 'Filter', 'Filter', 'tblDts', 0), (202, 'LostOU', 'Lost OU', 'LostOU', 'tblDts', 0);
