/*
 * Exercises record lookup and copying in the Assets project of a throwaway census. RecordFinder
 * matches values of unique fields, with and without a location and a filter. SubRecMgr and
 * DtsRecords copy sub-records and records. DtsAttachments adds, lists and removes an attachment.
 * Records come from AddRecords, and sub-records are inserted straight into tblAttachments.
 */
using System.Data;
using System.IO;
using System.Linq;
using CensusCore.Common;
using Entities.Request;
using MqDBTools404;
using Xunit;

namespace CensusCore.Tests
{
    public class RecordTests
    {
        /// <summary>Adds records of tblDts: nID, serial number, asset tag, location.</summary>
        private static void AddRecords(ProjectManager oProject, params object[][] aRecords)
        {
            foreach (object[] aRec in aRecords)
            {
                // The title is built from the ID, so record 3 is titled "Record 3", which later
                // row assertions rely on.
                oProject.ExecuteQuery("INSERT INTO [tblDts] ([nID], [tTitle], [Serial_Number], [Asset_Tag], [Asset_Location]) VALUES (?, ?, ?, ?, ?)", cenDataStoreType.cenDat, aRec[0], "Record " + aRec[0], aRec[1], aRec[2], aRec[3]);
            }
        }

        // J6
        [Fact]
        public void FindIDsSplitsFoundMissingAndFilteredOutValues()
        {
            using (var oCensus = new Census())
            {
                CensusSessionCore oSession = oCensus.Open();
                AddRecords(oSession.OpenProject("Assets"), new object[] { 1, "SN-1", "T-1", 2 }, new object[] { 2, "SN-2", "T-2", 3 }, new object[] { 3, "SN-1", "T-3", 2 });
                var oFinder = new RecordFinder();
                oFinder.Initialize(oSession.CenSessionApp);

                // The result has four parts split by *|*: matched IDs, the value each ID matched,
                // values with no match, and values matched only outside the filter. SN-1 matches
                // records 1 and 3, so it appears once per ID, and T-2 matches record 2 through the
                // second field.
                Assert.Equal("1;2;3*|*SN-1;T-2;SN-1*|*NOPE*|*", oFinder.FindIDs("Serial_Number;Asset_Tag", "SN-1;T-2;NOPE"));
                // The extra arguments give the two separators and a filter. T-2 exists, but record
                // 2 is at location 3, so it lands in the last part.
                Assert.Equal("1*|*T-1*|*NOPE*|*T-2", oFinder.FindIDs("Asset_Tag", "T-1;T-2;NOPE", ";", ";", "[Asset_Location] = 2"));
            }
        }

        // J6: a value given twice that a record has is found, not also "not found".
        [Fact]
        public void FindRecordByLocationSplitsValuesByLocationAndFilter()
        {
            using (var oCensus = new Census())
            {
                CensusSessionCore oSession = oCensus.Open();
                ProjectManager oProject = oSession.OpenProject("Assets");
                // Location names form a tree by backslashes: Room 1 is under School A, and School
                // B sits beside it.
                oProject.ExecuteQuery("INSERT INTO [Location] ([nID], [tName]) VALUES (1, 'District'), (2, 'District\\School A'), (3, 'District\\School A\\Room 1'), (4, 'District\\School B')", cenDataStoreType.cenUsers);
                AddRecords(oProject, new object[] { 1, "SN-1", "T-1", 2 }, new object[] { 2, "SN-2", "T-2", 3 }, new object[] { 3, "SN-3", "T-3", 4 }, new object[] { 4, "SN-4", "T-4", 2 });
                var oFinder = new RecordFinder();
                oFinder.Initialize(oSession.CenSessionApp);

                // SN-1 given twice yields record 1 once, and lower-case t-2 still finds record 2
                // in the room under School A. SN-3 is at School B, so it is not found. SN-4
                // (record 4, which the filter matches) and NOPE are not available.
                var oResult = oFinder.FindRecordByLocation(new FindIdRequest
                {
                    UniqueFieldNames = new[] { "Serial_Number", "Asset_Tag" },
                    UniqueFieldValues = new[] { "SN-1", "SN-1", "t-2", "SN-3", "SN-4", "NOPE" },
                    WhereFilter = "[nID] = 4",
                    Location = 2,
                    LocationLevel = 2
                });

                Assert.True(oResult.Result);
                Assert.Equal(new object[] { 1, 2 }, oResult.Data.IdCollection.ToArray());
                // The second value entry carries the asset tag of record 2.
                Assert.Equal("T-2", oResult.Data.ValueCollection[1].Tag);
                Assert.Equal(new[] { "SN-3" }, oResult.Data.NotFoundCollection);
                Assert.Equal(new[] { "SN-4", "NOPE" }, oResult.Data.NotAvaliableCollection);

                // Without a filter no record is left out.
                oResult = oFinder.FindRecordByLocation(new FindIdRequest { UniqueFieldNames = new[] { "Serial_Number", "Asset_Tag" }, UniqueFieldValues = new[] { "SN-3", "SN-4" }, WhereFilter = "", Location = 2, LocationLevel = 2 });
                Assert.True(oResult.Result);
                Assert.Equal(new object[] { 4 }, oResult.Data.IdCollection.ToArray());
                Assert.Equal(new[] { "SN-3" }, oResult.Data.NotFoundCollection);
            }
        }

        // J7
        [Fact]
        public void SubRecMgrCopiesTheBaseRecordsSubRecords()
        {
            using (var oCensus = new Census())
            {
                CensusSessionCore oSession = oCensus.Open();
                ProjectManager oProject = oSession.OpenProject("Assets");
                oProject.ExecuteQuery("INSERT INTO [tblAttachments] ([nCompositeID], [nID], [tAttachments], [nSource]) VALUES (1, 1, 'a.pdf', 1), (2, 2, 'b.pdf', 1), (3, 1, 'c.pdf', 0)", cenDataStoreType.cenDat);
                var oMgr = new SubRecMgr();
                oMgr.Initialize(oSession.CenSessionApp, oProject.MqProject.Fields.Item(20));

                // Record 1's sub-records a.pdf and c.pdf are copied to record 7 with their
                // sources, and record 2's b.pdf is left alone. The new rows take composite IDs 4
                // and 5, so they sort last.
                Assert.True(oMgr.Copy(1, 7));

                var oRows = oProject.ExecuteQuery("SELECT [nID], [tAttachments], [nSource] FROM [tblAttachments] ORDER BY [nCompositeID]").Tables[0].Rows;
                Assert.Equal(new[] { "1 a.pdf 1", "2 b.pdf 1", "1 c.pdf 0", "7 a.pdf 1", "7 c.pdf 0" }, oRows.Cast<DataRow>().Select(r => string.Join(" ", r.ItemArray)));

                // Sub-records that cannot be read are not copied.
                oProject.ExecuteQuery("DROP TABLE [tblAttachments]", cenDataStoreType.cenDat);
                // With the table gone, Copy reports false instead of throwing.
                Assert.False(oMgr.Copy(1, 8));
            }
        }

        // J8
        [Fact]
        public void DtsRecordsCopiesTheMatchingRecordsWithDefaults()
        {
            using (var oCensus = new Census())
            {
                ProjectManager oProject = oCensus.Open().OpenProject("Assets");
                AddRecords(oProject, new object[] { 1, "SN-1", "T-1", 2 }, new object[] { 2, "SN-2", "T-2", 3 }, new object[] { 3, "SN-3", "T-3", 2 });

                // GetIDs returns the IDs matching the where clause: records 1 and 3, at location
                // 2.
                Assert.Equal(new[] { 1, 3 }, oProject.DtsRecords.GetIDs("[Asset_Location] = 2"));
                // The second argument lists values set on the copies. As the rows below show, the
                // copies get title Copy and location 4 and take the next IDs, 4 and 5.
                Assert.True(oProject.DtsRecords.Copy("[Asset_Location] = 2", "2=Copy;5=4"));

                var oRows = oProject.ExecuteQuery("SELECT [nID], [tTitle], [Serial_Number], [Asset_Tag], [Asset_Location], [tDescription] FROM [tblDts] ORDER BY [nID]").Tables[0].Rows;
                // The trailing space in each row is the empty description.
                Assert.Equal(new[] { "1 Record 1 SN-1 T-1 2 ", "2 Record 2 SN-2 T-2 3 ", "3 Record 3 SN-3 T-3 2 ", "4 Copy SN-1 T-1 4 ", "5 Copy SN-3 T-3 4 " }, oRows.Cast<DataRow>().Select(r => string.Join(" ", r.ItemArray)));
            }
        }

        // J9
        [Fact]
        public void DtsAttachmentsAddListAndRemoveAnAttachment()
        {
            using (var oCensus = new Census())
            {
                CensusSessionCore oSession = oCensus.Open();
                ProjectManager oProject = oSession.OpenProject("Assets");
                // An attachment of parent record 2, with composite ID 1, which must stay out of
                // parent 1's list.
                oProject.ExecuteQuery("INSERT INTO [tblAttachments] ([nCompositeID], [nID], [tAttachments], [nSource], [nCategory]) VALUES (1, 2, 'other.pdf', 0, 0)", cenDataStoreType.cenDat);
                string sTemplate = Path.Combine(oCensus.Folder, "attachments.xml");
                // The template names fields by caption in Mq:FieldVal tags; each attachment
                // becomes one row holding its name, URL, source and ID.
                File.WriteAllText(sTemplate, "<row id=\"<Mq:FieldVal>Attachments List</Mq:FieldVal>\"><Mq:FieldVal>Attachments</Mq:FieldVal>|<Mq:FieldVal>Attachment - URL</Mq:FieldVal>|<Mq:FieldVal>Attachment - Source</Mq:FieldVal>|<Mq:FieldVal>Attachment - ID</Mq:FieldVal></row>");

                var oAttachments = new DtsAttachments();
                // ParentID picks the record whose attachments are handled, and UploadedFilesRoot
                // is the base of UploadPath.
                oAttachments.InitCOM(oSession.CenSessionApp, oProject.MqProject, oProject.MqProject.Fields.Item(20));
                oAttachments.ParentID = 1;
                oAttachments.UploadedFilesRoot = "/uploads";
                var oAttachment = new Attachment();
                oAttachment.InitCOM(oProject.MqProject.Fields);
                oAttachment.ID = 9;
                // The name and URL hold characters that must be XML-escaped in the list.
                oAttachment.Name = "report <1>;a=b.pdf";
                oAttachment.URL = "http://host/f?a=1&b=2";
                oAttachment.Source = AttachmentSource.Uploaded;

                Assert.False(oAttachments.Exists(oAttachment));
                Assert.True(oAttachments.Add(oAttachment));
                Assert.True(oAttachments.Exists(oAttachment));
                // The new attachment takes composite ID 2, which becomes the row id. Uploaded is
                // listed as 1, and attachment ID 9 comes last; other.pdf is absent.
                Assert.Equal("<rows>\r\n<row id=\"2\">report &lt;1&gt;;a=b.pdf|http://host/f?a=1&amp;b=2|1|9</row>\r\n</rows>\r\n", oAttachments.GetListXML(sTemplate));
                // The path joins the root with the field caption and the parent ID, separated by a
                // backslash.
                Assert.Equal(Path.Combine("/uploads", "Attachments List\\1"), oAttachments.UploadPath);

                // Remove takes the composite ID shown as the row id, not the attachment ID 9.
                Assert.True(oAttachments.Remove(2));
                Assert.False(oAttachments.Exists(oAttachment));
            }
        }
    }
}
