-- The licences and settings store (cenLicenses): the projects of the census and its settings.
CREATE TABLE tblProjects (nID INT PRIMARY KEY, tName TEXT NOT NULL, nTemplateID INT, nBaseProjectID INT DEFAULT -1);
CREATE TABLE tblSettings (nID INT PRIMARY KEY, tValue TEXT);
CREATE TABLE tblMailTemplates (nID INT PRIMARY KEY, tName TEXT NOT NULL, tSubject TEXT, tBody TEXT, tCC TEXT, bHTMLBody INT DEFAULT 0);
-- The features each project has (VNProject.ProjectFeature names) and the projects' properties.
CREATE TABLE tblProjectFeatures (nProjectID INT, tFeature TEXT);
CREATE TABLE tblProperties (nPropertyID INT, nProjectID INT, tValue TEXT);
-- The column mapping of each import rule (nID is the rule's record ID): the source column and the field it fills.
CREATE TABLE tblFieldMap_ImpRule (nID INT, nFieldID INT, tExternalFieldName TEXT, tInternalFieldName TEXT, tInternalTableName TEXT DEFAULT 'tblDts', nInternalDSID INT DEFAULT 1,
 bDisabled INT DEFAULT 0, bCreateChoiceValIfMissing INT DEFAULT 0);
-- The groups each import rule maps (nID is the rule's record ID): the source's group (a Google OU when it is a path, "/...") and the local group its users are put in.
CREATE TABLE tblGroupMap_ImpRule (nID INT, tExternalGroup TEXT, tInternalGroup TEXT);
