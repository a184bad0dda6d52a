/*
 * Turns a DataTable into an XML string by filling one text template per row: each field
 * placeholder in the template is swapped for that row's HTML-encoded value, and the filled copies
 * are wrapped in a rows element. The template comes either from the file opened by the
 * constructor, which the two-argument overload reads once, or from the caller; both paths end by
 * closing that file's reader.
 */
using System;
using System.Linq;
using System.Data;
using System.Web;
using VNDBUtils;
using MqSQL10;
using MqUtilsNET;
using System.IO;

namespace CensusCore
{
    class DataTableToXML
    {
        private StreamReader m_xmlFile;
        private ProjectManager m_oVNProject;

        private const string m_MQ_START_TAG = "<Mq:FieldVal>";
        private const string m_MQ_CLOSING_TAG = "</Mq:FieldVal>";
        public DataTableToXML( string xmlPath, ProjectManager oVNProject )
        {
            // The reader stays open until the template overload closes it, whether the rows are built or fail.
            m_xmlFile = new StreamReader(xmlPath);
            m_oVNProject = oVNProject;
        }

        public string GenerateXML( DataTable dtData, CMqSQLFieldCol oSQLFlds )
        {
            try {
                // ReadToEnd consumes the file, so once the reader is closed a later call throws
                // here and returns an empty string.
                string sXMLTemplate =  m_xmlFile.ReadToEnd();
                return GenerateXML(dtData, oSQLFlds, sXMLTemplate);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                m_xmlFile.Close();
                return "";
            }
        }

        public string GenerateXML( DataTable dtData, CMqSQLFieldCol oSQLFlds, string sXMLTemplate )
        {
            try
            {
                string sXML = "<rows>\r\n";
                VNDtsDataReader oVNDtsReader = new VNDtsDataReader(m_oVNProject.Fields, oSQLFlds);
                foreach (DataRow row in dtData.Rows)
                {
                    string trXML = sXMLTemplate;

                    foreach (CMqSQLField oSQLFld in oSQLFlds.Items())
                    {
                        object oItem =  oVNDtsReader.GetItem(oSQLFld.FieldID, row);
                        string sTxt = "";
                        if ( oItem != null ) {
                            sTxt = HttpUtility.HtmlEncode(oItem.ToString());
                        }
                        // A placeholder is the field's original caption between the Mq:FieldVal
                        // tags; for caption Age and value 42, <Mq:FieldVal>Age</Mq:FieldVal>
                        // becomes 42, and a null value leaves an empty string.
                        trXML = trXML.Replace(m_MQ_START_TAG + oSQLFld.DtsField.OriginalFieldCaption + m_MQ_CLOSING_TAG, sTxt);
                    }
                    sXML += trXML + "\r\n";
                }
                //Create the big XML from the generated rows
                sXML += "</rows>\r\n";

                return sXML;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return "";
            }
            finally
            {
                m_xmlFile.Close();
            }
        }
    }

}
