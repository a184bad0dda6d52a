-- The web store (cenCensusWeb): the published web views.
CREATE TABLE tblWebViews (nViewID INT PRIMARY KEY, tViewName TEXT, nProjectID INT);
