/*
 * Exposes query results to COM callers in two shapes: a byte array in a named format produced by
 * the DS2XL exporter, and a simple XML string of rows and cells. Init must run first, because both
 * export methods go through the ProjectManager it builds from the raw project and session objects.
 * One exporter instance is created with the object and reused across calls. Both methods log
 * failures and return an empty result instead of throwing.
 */
using System;
using ADODB;
using VM.xPort;
using System.Data;
using System.IO;
using System.Data.OleDb;
using System.Runtime.InteropServices;
using MqCenX20;
using MqSQL10;
using MqCenUtilsNET;
using MqDBTools404;
using MqUtilsNET;

namespace CensusCore
{
    [ComVisible(true)]
    public class Exporter
    {
        private DS2XL _oExporter = new VM.xPort.DS2XL();
        private ProjectManager _oCurrentProject;

        public Exporter()
        {
        }

        [ComVisible(true)]
        public void Init(object oProject, object oCenApp)
        {
            _oCurrentProject = new ProjectManager((CMqProject)oProject, new CensusSessionCore((MqCenX20.IMqCenApp)oCenApp));
        }
        [ComVisible(true)]
        public byte[] Export(string strSQLQuery, string strFileFormat)
        {
            try
            {
                //return file as stream
                var formatParse = (xpOutputFormat)Enum.Parse(typeof(xpOutputFormat), strFileFormat);

                // The format name was already parsed against xpOutputFormat with a case-sensitive
                // match, so an unknown name throws before the query runs and ends in the empty
                // array.
                var ds = _oCurrentProject.ExecuteQuery(strSQLQuery);
                MemoryStream ms = (MemoryStream)_oExporter.ExportToStream(ds,formatParse, true);

                // The buffer is sized to the stream's full length and filled by a single Read from
                // the stream's current position.
                byte[] bytes = new byte[ms.Length];
                ms.Read(bytes, 0, Convert.ToInt32(ms.Length));
                return bytes;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return new byte[0];
            }
        }

        [ComVisible(true)]
        public string ExportXML(string sSQLQuery, string sIDFieldName)
        {
            try
            {
                string sXML = "";

                var ds = _oCurrentProject.ExecuteQuery(sSQLQuery);

                // Only the first table is converted. Each row becomes a row element whose id
                // attribute holds the sIDFieldName value, with one cell per column in column
                // order, and all text is escaped by SecurityElement.Escape.
                if (ds.Tables[0] != null)
                    {
                        foreach (DataRow r in ds.Tables[0].Rows)
                        {
                        // add row header
                        var rowId = "";
                            // A database null arrives as DBNull, not null, and its ToString is
                            // empty, so null fields come out as empty text.
                            if (r[sIDFieldName] != null)
                            {
                                rowId = r[sIDFieldName].ToString();
                            }
                            sXML += "<row id=\"" + System.Security.SecurityElement.Escape(rowId) + "\">";
                            foreach (DataColumn c in ds.Tables[0].Columns)
                            {
                                var cellVal = "";
                                if (r[c] != null)
                                {
                                    cellVal = r[c].ToString();
                                }
                                sXML += "<cell>" + System.Security.SecurityElement.Escape(cellVal) + "</cell>";
                            }
                            sXML += "</row>";
                   
                        }
                    }
               

                // With no rows, the result is just the empty rows element, the same text returned
                // on error.
                return "<rows>" + sXML + "</rows>";
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return "<rows></rows>";
            }
        }

        }
    }
