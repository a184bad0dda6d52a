/*
 * Models an asset to import as an ID, an external ID and a per-project FieldValueCollection, from
 * which the serial number, tag, name and type are read, and declares the asset fields by ID and
 * column name. AssetCreator puts the type into a value collection and creates the record; any
 * failure becomes an ID of 0 with the exception's message. VNAttachment builds the folder of one
 * field's files next to the project's data file, and VNAttachmentCollection keeps attachments in
 * the order added. VIZORInstallationPaths resolves two working folders from appSettings, relative
 * to the program's base directory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using MqDBTools404;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>An asset to import: its external ID and the field values to save.</summary>
    public partial class AssetBase
    {
        public AssetBase(VNProject oProject)
        {
            // AdditionalData is the only storage behind SerialNumber, AssetTag, Name and
            // AssetType, so whatever this collection holds, whether set through those properties
            // or added directly, is what they return.
            AdditionalData = new FieldValueCollection(oProject);
        }

        public int ID { get; set; }
        public string ExternalID { get; set; }
        public FieldValueCollection AdditionalData { get; private set; }

        public string SerialNumber
        {
            get { return AdditionalData.GetValueS(Asset.DtsFields.SerialNumber); }
            set { AdditionalData.Add(Asset.DtsFields.SerialNumber, value); }
        }

        public string AssetTag
        {
            get { return AdditionalData.GetValueS(Asset.DtsFields.AssetTag); }
        }

        public string Name
        {
            get { return AdditionalData.GetValueS(Asset.DtsFields.Name); }
        }

        public int AssetType
        {
            // The type is kept as text in AdditionalData and is turned into a number by IfNullL on
            // each read.
            get { return MqCenUtilsNET.MqCenUtils.IfNullL(AdditionalData.GetValueS(Asset.DtsFields.AssetType)); }
        }
    }

    /// <summary>An asset: a record of the assets project.</summary>
    public partial class Asset : AssetBase
    {
        public static partial class DtsFields
        {
            /// <summary>
            /// Each declaration pairs a field ID with its column name; AssetTypeFull, declared
            /// elsewhere in this class, has the same ID 60 and column AssetType.
            /// </summary>
            public static readonly DeclaredDtsField ID = new DeclaredDtsField(1, "nID");
            public static readonly DeclaredDtsField Name = new DeclaredDtsField(2, "tTitle");
            public static readonly DeclaredDtsField SerialNumber = new DeclaredDtsField(3, "Serial_Number");
            public static readonly DeclaredDtsField AssetTag = new DeclaredDtsField(4, "Asset_Tag");
            public static readonly DeclaredDtsField AssetType = new DeclaredDtsField(60, "AssetType");
            public static readonly DeclaredDtsField ExternalID = new DeclaredDtsField(61, "ExternalID");
            public static readonly DeclaredDtsField ExternalID_Excel = new DeclaredDtsField(62, "ExternalID_Excel");
            public static readonly DeclaredDtsField ExternalID_VecDiscovery = new DeclaredDtsField(63, "ExternalID_VecDiscovery");
            public static readonly DeclaredDtsField Source_Type = new DeclaredDtsField(64, "Source_Type");
            public static readonly DeclaredDtsField Source_Name = new DeclaredDtsField(65, "Source_Name");
            public static readonly DeclaredDtsField Last_Imported_Date = new DeclaredDtsField(66, "Last_Imported_Date");
            public static readonly DeclaredDtsField Last_Imported_Time = new DeclaredDtsField(67, "Last_Imported_Time");
            public static readonly DeclaredDtsField IntegrationSource = new DeclaredDtsField(68, "IntegrationSource");
            public static readonly DeclaredDtsField Organization = new DeclaredDtsField(69, "Organization");
            public static readonly DeclaredDtsField Notes = new DeclaredDtsField(70, "Notes");
        }

        /// <summary>The value is the asset's Source_Type.</summary>
        public enum SourceTypes
        {
            ImportFromFile = 11,
            ImportFromExcel = 12
        }

        /// <summary>
        /// Makes an asset with no ID yet: ID stays 0 and AdditionalData starts empty.
        /// </summary>
        public Asset(VNProject oProject) : base(oProject)
        {
        }
    }

    public class UpdatableDtsRecord
    {
        public class UpdateResults
        {
            public string Message { get; set; }
        }
    }

    /// <summary>Creates assets in the assets project.</summary>
    public class AssetCreator
    {
        private readonly VNProject m_oProject;

        public AssetCreator(VNProject oProject)
        {
            m_oProject = oProject;
        }

        /// <summary>Adds an asset of the type with the values; its new ID, or 0 with the reason in oResults.</summary>
        public int Create(int iAssetType, FieldValueCollection oValues, out UpdatableDtsRecord.UpdateResults oResults)
        {
            // Created before the try so the caller always gets a results object; on success its
            // Message stays null, which is why AssignBasedOnAllocationRule falls back to an empty
            // string.
            oResults = new UpdatableDtsRecord.UpdateResults();
            try
            {
                oValues.Add(Asset.DtsFields.AssetType, iAssetType);
                return m_oProject.Records.Create(oValues);
            }
            catch (Exception ex)
            {
                // Any exception from adding the type or creating the record ends here: the caller
                // gets 0 and the message, and nothing is rethrown or logged.
                oResults.Message = ex.Message;
                return 0;
            }
        }
    }

    public enum AttachmentSource
    {
        Local
    }

    /// <summary>A file of a record's attachments field.</summary>
    public class VNAttachment
    {
        private readonly VNProject m_oProject;

        public VNAttachment(VNProject oProject)
        {
            m_oProject = oProject;
        }

        public int ID { get; set; }
        public string Name { get; set; }
        public AttachmentSource Source { get; set; }

        /// <summary>The folder of the record's files of the field: Files_&lt;project&gt;\&lt;field GID&gt;\&lt;record&gt; beside the project's data store.</summary>
        public string BasePath(string sFieldGID)
        {
            // For project 7, attachment ID 12 and field GID g, with the data file at
            // C:\Data\census.dat, the folder is C:\Data\Files_7\g\12; the last part is this
            // object's own ID.
            string sDatFile = m_oProject.DataStores.Item(cenDataStoreType.cenDat).FilePath;
            return Path.Combine(Path.GetDirectoryName(sDatFile), "Files_" + m_oProject.ID, sFieldGID, ID.ToString());
        }
    }

    public class VNAttachmentCollection : IEnumerable<VNAttachment>
    {
        /// <summary>
        /// Files are kept in the order they were added; Add does no duplicate check.
        /// </summary>
        private readonly List<VNAttachment> m_lstFiles = new List<VNAttachment>();

        public VNAttachmentCollection(VNProject oProject)
        {
        }

        public void Add(VNAttachment oFile)
        {
            m_lstFiles.Add(oFile);
        }

        public IEnumerator<VNAttachment> GetEnumerator()
        {
            return m_lstFiles.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public static class VIZORInstallationPaths
    {
        /// <summary>The folder other programs drop import files in: the appSettings key ExternalImportsFolder, by default ExternalImports beside the program.</summary>
        public static string ExternalImportsFolder()
        {
            // A missing key falls back to ExternalImports; Path.Combine returns a rooted
            // configured path unchanged and puts a relative one under the base directory.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["ExternalImportsFolder"] ?? "ExternalImports");
        }

        /// <summary>The folder of the exporters and their output: the appSettings key DataExportFolder, by default DataExport beside the program.</summary>
        public static string DataExportFolder()
        {
            // Resolved the same way, with DataExport as the fallback.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["DataExportFolder"] ?? "DataExport");
        }
    }
}
