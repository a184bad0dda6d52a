-- A project's data store (cenDat): its records, their sub-records, its field definitions and stored queries.
CREATE TABLE tblDts (nID INT PRIMARY KEY, tTitle TEXT, Serial_Number TEXT, Asset_Tag TEXT, Asset_Location INT, tDescription TEXT);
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
 (20, 'nCompositeID', 'Attachments', 'Attachments List', 'tblAttachments'),
 (21, 'nAttachmentID', 'Attachment ID', 'Attachment - ID', 'tblAttachments'),
 (22, 'tAttachments', 'File', 'Attachments', 'tblAttachments'),
 (23, 'tURL', 'URL', 'Attachment - URL', 'tblAttachments'),
 (24, 'nSource', 'Source', 'Attachment - Source', 'tblAttachments'),
 (25, 'dAddedDate', 'Added', 'Attachment - Added Date', 'tblAttachments'),
 (26, 'nCategory', 'Category', 'Attachment - Category', 'tblAttachments');
