-- The web store (cenCensusWeb): the published web views.
CREATE TABLE tblWebViews (nViewID INT PRIMARY KEY, tViewName TEXT, nProjectID INT);
-- The attributes of the web views (FieldSQL, FieldSQLResult, ...).
CREATE TABLE tblWebViewAttributes (nViewID INT, tAttribute TEXT, tValue TEXT);
