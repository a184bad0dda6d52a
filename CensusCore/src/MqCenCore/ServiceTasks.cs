/*
 * Marks user accounts that imports have not seen lately, manages the logon rows of the web views,
 * and declares the fixed edition and task values. SetUserNotSeenRecently reads the last import
 * date and the state from a user row by the column names in UserAccount.DtsFields. It then writes
 * the new state and the attention flag to the project's record with that row's ID. ViewSessionMgr
 * opens the census web store once and gives each loaded session a ViewLogon on that same store,
 * which deletes its own row by ID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MqDBTools404;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    public partial class UserAccount
    {
        /// <summary>The value is the account's State.</summary>
        public enum State
        {
            Active = 1,
            Inactive = 2,
            Suspended = 3
        }

        public static partial class DtsFields
        {
            /// <summary>
            /// Each field pairs its field ID with its column name, and SetUserNotSeenRecently
            /// indexes the DataRow by that name.
            /// </summary>
            public static readonly DeclaredDtsField ID = new DeclaredDtsField(1, "nID");
            public static readonly DeclaredDtsField Last_Imported_Date = new DeclaredDtsField(66, "Last_Imported_Date");
            public static readonly DeclaredDtsField State = new DeclaredDtsField(72, "State");
            public static readonly DeclaredDtsField Needs_Attention_Not_Seen_Recently = new DeclaredDtsField(183, "Needs_Attention_Not_Seen_Recently");
        }
    }

    public static class UsersSetupData
    {
        /// <summary>An account that no import has seen for more than iDays days gets eState and is marked as needing attention.</summary>
        public static void SetUserNotSeenRecently(VNProject oUsers, DataRow oUser, int iDays, UserAccount.State eState)
        {
            DateTime dLastSeen;
            // A date that does not parse leaves the account untouched, and so does a state already
            // equal to eState, so repeated runs neither update nor log again. Example: with iDays
            // 30, a last import on 1 March plus 30 days is 31 March, which is before a now of 5
            // April, so the account changes.
            if (DateTime.TryParse(MqCenUtils.IfNull(oUser[UserAccount.DtsFields.Last_Imported_Date.Name]), out dLastSeen) && dLastSeen.AddDays(iDays) < DateTime.Now
                && MqCenUtils.IfNullL(oUser[UserAccount.DtsFields.State.Name]) != (int)eState)
            {
                // Both values go in one Update on the record found again by the row's ID, not into
                // the DataRow.
                FieldValueCollection oValues = oUsers.FieldValuesToSave();
                oValues.Add(UserAccount.DtsFields.State, (int)eState);
                oValues.Add(UserAccount.DtsFields.Needs_Attention_Not_Seen_Recently, 1);
                oUsers.Records.GetRecord(MqCenUtils.IfNullL(oUser[UserAccount.DtsFields.ID.Name])).Update(oValues);
                MqEventLog.LogInformation("User " + oUser[UserAccount.DtsFields.ID.Name] + " not seen since " + dLastSeen + " is now " + eState);
            }
        }
    }

    /// <summary>The logons of the web views (tblViewSessions of the web store).</summary>
    public class ViewSessionMgr
    {
        private readonly VNDataStore m_oStore;

        public ViewSessionMgr(MqCensusSessionCore oSession)
        {
            m_oStore = new VNDataStore(MqCenUtilsNET.MqCenUtils.GetDataStore(oSession.CenSessionApp.DataStores, cenDataStoreType.cenCensusWeb));
        }

        public List<ViewSession> Load(SQLWhereCondition oCondition)
        {
            // An empty condition text adds no WHERE, so every session is loaded; the condition's
            // values bind to its ? marks.
            DataTable oRows = m_oStore.ExecuteQuery("SELECT [nID] FROM [tblViewSessions]" + (oCondition.Text == "" ? "" : " WHERE " + oCondition.Text), oCondition.Values).Tables[0];
            // Only IDs are read, and every ViewLogon shares this manager's store.
            return oRows.Rows.Cast<DataRow>().Select(r => new ViewSession { Logon = new ViewLogon(m_oStore, Convert.ToInt32(r[0])) }).ToList();
        }
    }

    public class ViewSession
    {
        public ViewLogon Logon { get; set; }
    }

    public class ViewLogon
    {
        private readonly VNDataStore m_oStore;
        private readonly int m_iID;

        internal ViewLogon(VNDataStore oStore, int iID)
        {
            m_oStore = oStore;
            m_iID = iID;
        }

        public void Remove()
        {
            // Only the database row is deleted; the ViewSession and ViewLogon objects stay in
            // memory.
            m_oStore.ExecuteQuery("DELETE FROM [tblViewSessions] WHERE [nID] = ?", m_iID);
            MqEventLog.LogInformation("Removed the expired logon " + m_iID);
        }
    }

    /// <summary>
    /// The edition the census is licensed for. The licence that says it is not in this tree, so this build reports
    /// the base edition with no options.
    /// </summary>
    public class VIZOREdition
    {
        public enum EditionEnum
        {
            Standard,
            Complete
        }

        public enum OptionsEnum
        {
            StudentViewModuleRT = 1
        }

        public EditionEnum Edition
        {
            // Every instance reports Standard, and Options is a new empty list on each read, so
            // nothing added to it is kept.
            get { return EditionEnum.Standard; }
        }

        public List<int> Options
        {
            get { return new List<int>(); }
        }
    }

    public partial class MqCensusSessionCore
    {
        public VIZOREdition Edition
        {
            get { return new VIZOREdition(); }
        }
    }

    public class BLProvider
    {
        /// <summary>The task VNConfigUtils.exe runs; the value is its command-line argument.</summary>
        public enum TaskType
        {
            GGl_Google_Sync = 1,
            GGl_Google_ONLY_LICENSE_SYNC = 2
        }
    }
}
