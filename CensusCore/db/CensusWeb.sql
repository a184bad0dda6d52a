-- The web store (cenCensusWeb): the published web views.
CREATE TABLE tblWebViews (nViewID INT PRIMARY KEY, tViewName TEXT, nProjectID INT);
-- The logons of the web views: a logon token of a user, valid until dExpiration ("yyyy-MM-dd HH:mm:ss"; none: no end).
CREATE TABLE tblViewSessions (nID INT PRIMARY KEY, nUserID INT, tToken TEXT, dExpiration TEXT);
-- The attributes of the web views (FieldSQL, FieldSQLResult, ...).
CREATE TABLE tblWebViewAttributes (nViewID INT, tAttribute TEXT, tValue TEXT);
