/*
 * Holds the shared string and number constants used across CensusCore. They cover table and column
 * names for the user and settings tables, query-string and session keys, IIS server-variable names
 * and values, protocol names and mode codes. WebUtils.GetCurrentURL uses the SVR_VAR_ and
 * PROTOCOL_ values to rebuild the request URL. Each value is the literal name looked up in the
 * database or the request, so it must match the schema or the server's variable names exactly.
 */
using System.Linq;

namespace CensusCore.Common
{
    public static class Constants
    {
        public const string TBL_USER = "tblUser";
        public const string TBL_USER_EMAIL_FIELD = "tEmailName";
        /// <summary>
        /// Additional e-mail columns of tblUser, numbered 2 to 5, next to the main tEmailName
        /// column.
        /// </summary>
        public const string TBL_USER_EMAIL2_FIELD = "E_mail_2";
        public const string TBL_USER_EMAIL3_FIELD = "E_mail_3";
        public const string TBL_USER_EMAIL4_FIELD = "E_mail_4";
        public const string TBL_USER_EMAIL5_FIELD = "E_mail_5";
        public const string TBL_USER_ID_FIELD = "nID";
        public const string TBL_USER_USERNAME_FIELD = "tUserName";
        public const string TBL_USER_PWD_RESET_TOKEN_FIELD = "Password_Reset_Token";

        public const string TBL_SETTINGS = "tblSettings";
        public const string TBL_SETTINGS_FIELD_NID = "nID";
        public const string TBL_SETTINGS_FIELD_VALUE = "tValue";

        public const string QS_REDIR_URL = "rd";

        public const string CEN_SESS_CORE_VAR = "CensusSessionCore";
        
        public const string USR_ACC_NAME = "UserAccessName";
        public const string USR_ACC_TOKEN = "UserAccessToken";

        public const string SVR_VAR_HTTPS = "HTTPS";
        /// <summary>
        /// WebUtils treats HTTPS as on only when the server variable equals this text exactly. The
        /// == comparison is case-sensitive, so a value of "on" would yield http.
        /// </summary>
        public const string SVR_VAR_HTTPS_ON = "ON";
        public const string SVR_VAR_SERVER_NAME = "SERVER_NAME";
        public const string SVR_VAR_SERVER_PORT = "SERVER_PORT";
        public const string SVR_VAR_SCRIPT_NAME = "SCRIPT_NAME";
        public const string SVR_VAR_QUERY_STRING = "QUERY_STRING";
        public const string SVR_VAR_LOGON_USER = "LOGON_USER";
        public const string SVR_VAR_AUTH_USER = "AUTH_USER";

        public const string PROTOCOL_HTTP = "http";
        public const string PROTOCOL_HTTPS = "https";

        public const int AUTH_TYPE_ACTIVE_DIRECTORY = 2;

        public const string QRY_STR_OUTPUT = "output";
        public const string QRY_STR_MODE = "m";
        public const string QRY_STR_FROM = "from";
        public const string QRY_STR_COND = "Cond";
        public const string QRY_STR_TGT = "Target";

        /// <summary>
        /// These mode codes are strings, not numbers, so comparing them with an int needs a
        /// conversion first.
        /// </summary>
        public const string SRC_MODE_SQL = "1";
        public const string OUTPUT_MODE_XML = "2";
    }
}
