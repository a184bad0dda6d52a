/*
 * Constants shared by connectors: the exporter executable's file name and a settings field name.
 */
using MqCenCore;
using MqUtilsNET;
using VNDBUtils;

namespace RalmeVik
{
    class ExtConnector
    {
        public const string EXPORTER_EXE = "VNExtConnector.exe";

        public const string FLD_USE_LOCAL_CONNECTOR = "UseLocalConnector";
    }
}
