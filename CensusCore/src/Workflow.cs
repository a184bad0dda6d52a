/*
 * Exposes fixed query-string key names and mode values for the workflow scripts as read-only,
 * COM-visible instance properties. Each getter returns the same literal on every call, so script
 * callers create an instance and read the text from it.
 */
using MqCensusWeb;
using MqUtilsNET;
using System.Linq;

namespace CensusCore
{
    /// <summary>
    /// Query string keys and mode values used by the workflow scripts.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class Workflow
    {
        #region Public Properties

        [System.Runtime.InteropServices.ComVisible(true)]
        public string QRY_STR_OUTPUT
        {
            get
            {
                return "output";
            }
        }

        [System.Runtime.InteropServices.ComVisible(true)]
        public string QRY_STR_MODE
        {
            get
            {
                return "m";
            }
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string QRY_STR_FROM
        {
            get
            {
                return "from";
            }
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string QRY_STR_COND
        {
            // Casing differs between keys: Cond and Target are capitalised while the others are
            // lower case, so callers should use the returned text exactly.
            get
            {
                return "Cond";
            }
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string QRY_STR_TGT
        {
            get
            {
                return "Target";
            }
        }
        /// <summary>
        /// This property and OUTPUT_MODE_XML return values to compare with a query-string value,
        /// not key names. Both are strings such as "1", so a comparison with a number needs a
        /// conversion first.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public string SRC_MODE_SQL
        {
            get
            {
                return "1";
            }
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string OUTPUT_MODE_XML
        {
            get
            {
                return "2";
            }
        }
        #endregion
    }
}
