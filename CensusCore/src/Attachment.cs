/*
 * Holds one attachment record's values and turns them into a semicolon-separated string of field
 * ID and encoded value pairs. A field collection must be supplied first, through the collection
 * constructor or InitCOM, because GetQueryString looks up each value's field in it by global
 * caption. InitCOM wraps a COM field collection so COM callers reach the same Initialize step as
 * the constructor.
 */
using System;
using VNDBUtils;
using MqUtilsNET;
using Entities;
using CensusCore.Common;
using CensusCore.Interfaces;

namespace CensusCore
{
    public partial class Attachment : IVNAttachment
    {
        /// <summary>
        /// Global captions used as lookup keys; GetQueryString passes each one to GetFieldByGID to
        /// find the field's numeric ID.
        /// </summary>
        public const string FLD_ID = "Attachment - ID";
        public const string FLD_NAME = "Attachments";
        public const string FLD_URL = "Attachment - URL";
        public const string FLD_SOURCE = "Attachment - Source";
        public const string FLD_ADDED_DATE = "Attachment - Added Date";
        public const string FLD_CATEGORY = "Attachment - Category";

        private int m_iID;
        private string m_sName;
        private string m_strURL;
        private AttachmentSource m_iSource;
        private DateTime m_dAddedDate;
        private int m_iCategory;

        public int ID
        {
            get { return m_iID; }
            set { m_iID = value; }
        }

        public string Name
        {
            get { return m_sName; }
            set { m_sName = value; }
        }

        public string URL
        {
            get { return m_strURL; }
            set { m_strURL = value; }
        }

        public AttachmentSource Source
        {
            get { return m_iSource; }
            set { m_iSource = value; }
        }

        public DateTime AddedDate
        {
            get { return m_dAddedDate; }
            set { m_dAddedDate = value; }
        }

        public int Category
        {
            get { return m_iCategory; }
            set { m_iCategory = value; }
        }

        #region Constructor/destructor
        public Attachment(VNFieldCollection oFlds)
        {
            Initialize(oFlds);
        }

        public Attachment()
        {
        }
        #endregion

        public void InitCOM(MqDBTools404.CMqFieldCollection oFlds)
        {
            Initialize(new VNFieldCollection(oFlds));
        }

        /// <summary>
        /// Only stores the collection; fields are looked up later, on each GetQueryString call.
        /// </summary>
        private void Initialize(VNFieldCollection oFlds)
        {
            m_oFlds = oFlds;
        }


        #region Public methods
        /// <summary>
        /// Adds the six values in a fixed order, with Source cast to its integer code. If
        /// GetFieldByGID returns null for a caption, FieldValueCollection.Add skips it, so that
        /// value is left out rather than failing. With ID field 5 holding 12 and name field 7
        /// holding a.pdf, the result begins 5=12;7= followed by the encoded name.
        /// </summary>
        public string GetQueryString()
        {
            FieldValueCollection oCol = new FieldValueCollection();
            oCol.Add(m_oFlds.GetFieldByGID(FLD_ID), m_iID);
            oCol.Add(m_oFlds.GetFieldByGID(FLD_NAME), m_sName);
            oCol.Add(m_oFlds.GetFieldByGID(FLD_SOURCE), (int)m_iSource);
            oCol.Add(m_oFlds.GetFieldByGID(FLD_URL), m_strURL);
            oCol.Add(m_oFlds.GetFieldByGID(FLD_ADDED_DATE), m_dAddedDate);
            oCol.Add(m_oFlds.GetFieldByGID(FLD_CATEGORY), m_iCategory);
            return oCol.ToStringIDs();
        }
        #endregion
    }
}
