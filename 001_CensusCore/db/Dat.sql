-- A project's data store (cenDat): its records, their sub-records, its field definitions and stored queries.
CREATE TABLE tblDts (nID INT PRIMARY KEY, tTitle TEXT, Serial_Number TEXT, Asset_Tag TEXT, Asset_Location INT, tDescription TEXT, tSender TEXT, dReceived TEXT,
 AccessToken TEXT, RefreshToken TEXT, TokenURL TEXT, ClientID TEXT, ClientSecret TEXT, Method TEXT, Domain TEXT, HostName TEXT, Port INT, Username TEXT, Password TEXT);
CREATE TABLE tblAttachments (nCompositeID INT PRIMARY KEY, nID INT, nAttachmentID INT, tAttachments TEXT, tURL TEXT, nSource INT, dAddedDate TEXT, nCategory INT);
-- The field definitions the engine serves as CMqField; nDataStoreType is a cenDataStoreType (1 = this store).
CREATE TABLE tblFields (nID INT PRIMARY KEY, tFieldName TEXT, tCaption TEXT, tGlobalID TEXT, tTableName TEXT, nDataStoreType INT DEFAULT 1, tWhere TEXT DEFAULT '');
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
-- The project's mailboxes: tPassword as this build keeps encrypted values (base64 of its text); the UID of the last mail made a record.
CREATE TABLE tblMailIntegrations (nID INT PRIMARY KEY, tName TEXT, tEMailAddress TEXT, tMailbox TEXT, tPassword TEXT, tHostname TEXT, nPort INT, bEnabled INT DEFAULT 1,
 nConfigurationItemID INT DEFAULT 0, nLastProcessedEmailUID INT DEFAULT 0, dTimeStamp TEXT);
-- One row for each mail a mailbox's pass has seen: tStatus 'Processed' (nRecordID is the record made) or 'Failed'.
CREATE TABLE tblMailHistory (nID INT PRIMARY KEY, nIntegrationID INT, nUID INT, tStatus TEXT, nRecordID INT, dProcessed TEXT);
