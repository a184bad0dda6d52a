/*
 * Models the users side of a census. User accounts are records of the users project, addressed
 * through declared field IDs, and organizations are accounts whose Category is Organization. Roles
 * live in tblRoles and a tree of locations in the Location table, both in the users store. New
 * roles and locations take the current maximum ID plus one, read before the insert. A location
 * keeps a full name built from its parent's full name and its own short name, joined by a
 * backslash; lookups by ID, full name or short name all read the same rows.
 */
using System;
using System.Data;
using System.Linq;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>A user account: a record of the users project.</summary>
    public partial class UserAccount
    {
        public static partial class DtsFields
        {
            /// <summary>
            /// Each field pairs a field ID with its column name; FindFirst is given the Name part,
            /// while reads and saves take the whole field.
            /// </summary>
            public static readonly DeclaredDtsField Name = new DeclaredDtsField(2, "tTitle");
            public static readonly DeclaredDtsField ExternalID = new DeclaredDtsField(61, "ExternalID");
            public static readonly DeclaredDtsField Organization = new DeclaredDtsField(69, "Organization");
            public static readonly DeclaredDtsField First_Name = new DeclaredDtsField(80, "First_Name");
            public static readonly DeclaredDtsField Last_Name = new DeclaredDtsField(81, "Last_Name");
            public static readonly DeclaredDtsField Email = new DeclaredDtsField(82, "Email");
            public static readonly DeclaredDtsField LogonName = new DeclaredDtsField(83, "LogonName");
            public static readonly DeclaredDtsField Location = new DeclaredDtsField(84, "Location");
            public static readonly DeclaredDtsField Department = new DeclaredDtsField(85, "Department");
            public static readonly DeclaredDtsField JobTitle = new DeclaredDtsField(86, "JobTitle");
            public static readonly DeclaredDtsField Category = new DeclaredDtsField(87, "Category");
            public static readonly DeclaredDtsField ExternalID_PowerSchool = new DeclaredDtsField(88, "ExternalID_PowerSchool");
            public static readonly DeclaredDtsField Homeroom_Teacher = new DeclaredDtsField(89, "Homeroom_Teacher");
            public static readonly DeclaredDtsField Groups = new DeclaredDtsField(90, "Groups");
        }

        /// <summary>The value is the account's Category; an organization is an account of category Organization.</summary>
        public enum CategoryEnum
        {
            /// <summary>
            /// Students and Student share the value 6, so both names store the same Category.
            /// </summary>
            Teacher = 1,
            Staff = 4,
            Students = 6,
            Student = 6,
            AdministrativeGroup = 7,
            /// <summary>
            /// Organization, 9, is the value that the organization lookups match and that Create
            /// writes.
            /// </summary>
            Organization = 9
        }

        public UserAccount(MqCensusSessionCore oSession, int iID)
        {
            // The record is read once here; ID, Name and ExternalID all read from it.
            DtsRec = oSession.Projects.GetUsersProject().Records.GetRecord(iID);
        }

        public DtsRecord DtsRec { get; private set; }
        public int ID { get { return DtsRec.ID; } }
        public string Name { get { return DtsRec.GetFieldValueS(DtsFields.Name); } }
        public string ExternalID { get { return DtsRec.GetFieldValueS(DtsFields.ExternalID); } }
    }

    /// <summary>The values of an account to create.</summary>
    public class UserAccountBase
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string ExternalID { get; set; }
        public string ExternalID_PowerSchool { get; set; }
        public int LocationID { get; set; }
    }

    public class OrganizationAccount : UserAccount
    {
        public OrganizationAccount(MqCensusSessionCore oSession, int iDtsID) : base(oSession, iDtsID)
        {
        }
    }

    /// <summary>The census's organizations: the accounts of category Organization.</summary>
    public partial class OrganizationCollection
    {
        private readonly MqCensusSessionCore m_oSession;

        public OrganizationCollection(MqCensusSessionCore oSession)
        {
            m_oSession = oSession;
        }

        public bool Exists(string sName)
        {
            return Get(sName) != null;
        }

        /// <summary>The organization with this name, or null.</summary>
        public OrganizationAccount Get(string sName)
        {
            // The match needs both the Organization category and the name, so a teacher or staff
            // account with the same name is not found.
            UserAccount oFound = m_oSession.UserAccounts.FindFirst(UserAccount.DtsFields.Category.Name, (int)UserAccount.CategoryEnum.Organization, UserAccount.DtsFields.Name.Name, sName);
            // The organization is built anew from the found ID, which reads the record again
            // through the UserAccount constructor.
            return oFound == null ? null : new OrganizationAccount(m_oSession, oFound.ID);
        }

        /// <summary>Creates the organization; its new ID.</summary>
        public int Create(UserAccountBase oAccount)
        {
            VNProject oUsers = m_oSession.Projects.GetUsersProject();
            FieldValueCollection oValues = oUsers.FieldValuesToSave();
            oValues.Add(UserAccount.DtsFields.Name, oAccount.Name);
            // Setting Category to Organization is what lets Get and Exists find the new account.
            oValues.Add(UserAccount.DtsFields.Category, (int)UserAccount.CategoryEnum.Organization);
            oValues.Add(UserAccount.DtsFields.Email, oAccount.Email);
            oValues.Add(UserAccount.DtsFields.ExternalID, oAccount.ExternalID);
            oValues.Add(UserAccount.DtsFields.ExternalID_PowerSchool, oAccount.ExternalID_PowerSchool);
            // Returns the ID that Records.Create gives the new record.
            return oUsers.Records.Create(oValues);
        }
    }

    /// <summary>A user row of a source, as the user importers take it.</summary>
    public class VNUser
    {
        public VNUser(DataRow oRow)
        {
            Row = oRow;
        }

        public DataRow Row { get; private set; }
    }

    /// <summary>An account as a user import saved it.</summary>
    public class AccountBase
    {
        public int ID { get; set; }
        public bool Added { get; set; }
    }

    /// <summary>A department or job role; its text is its name, which is what a user's field keeps.</summary>
    public class Role
    {
        public int ID { get; set; }
        public string Name { get; set; }

        public override string ToString()
        {
            // A Role prints as its name, e.g. a Role named Sales prints as Sales.
            return Name;
        }

        /// <summary>The value is the role's nType in tblRoles.</summary>
        public enum Type
        {
            Department = 1,
            JobRole = 2
        }

        public enum Status
        {
            Active = 1
        }
    }

    /// <summary>The departments and job roles (tblRoles of the users store).</summary>
    public class RolesMgr
    {
        private readonly VNDataStore m_oStore;

        public RolesMgr(MqCensusSessionCore oSession)
        {
            m_oStore = oSession.GetUsersDataStore();
        }

        public bool Exists(Role.Type eType, string sName)
        {
            // A role is matched by type and name together, so a department and a job role can
            // share a name.
            return m_oStore.ExecuteScalar("SELECT [nID] FROM [tblRoles] WHERE [nType] = ? AND [tName] = ?", (int)eType, sName) != null;
        }

        /// <summary>Adds the role.</summary>
        public Role Add(Role.Type eType, string sName)
        {
            // The next ID is the current maximum plus one, or 1 on an empty table; e.g. with IDs 1
            // and 3 the new role gets 4.
            int iID = MqCenUtils.IfNullL(m_oStore.ExecuteScalar("SELECT IFNULL(MAX([nID]), 0) + 1 FROM [tblRoles]"));
            m_oStore.ExecuteQuery("INSERT INTO [tblRoles] ([nID], [nType], [tName]) VALUES (?, ?, ?)", iID, (int)eType, sName);
            // The returned Role carries the new ID and the name only; its type is not kept in it.
            return new Role { ID = iID, Name = sName };
        }
    }

    /// <summary>A location (a row of the users store's Location table): a country, state, city or school under its parent.</summary>
    public class VNLocation
    {
        public enum LevelEnum
        {
            Country = 1,
            State = 2,
            City = 3,
            School = 4
        }

        private readonly MqCensusSessionCore m_oSession;
        /// <summary>
        /// The parent's ID; 0 or less makes Add treat the location as having no parent.
        /// </summary>
        private int m_iParentID;

        public VNLocation(MqCensusSessionCore oSession)
        {
            m_oSession = oSession;
        }

        /// <summary>
        /// Only nID, tName, tShortName and nParentID are read from the row; the other properties
        /// keep their defaults.
        /// </summary>
        internal VNLocation(MqCensusSessionCore oSession, DataRow oRow) : this(oSession)
        {
            ID = Convert.ToInt32(oRow["nID"]);
            FullName = Convert.ToString(oRow["tName"]);
            ShortName = Convert.ToString(oRow["tShortName"]);
            m_iParentID = MqCenUtils.IfNullL(oRow["nParentID"]);
        }

        public int ID { get; private set; }
        public string FullName { get; private set; }
        public string ShortName { get; set; }
        public LevelEnum Level { get; set; }
        public Role.Status Status { get; set; }
        public string Country { get; set; }
        public string City { get; set; }

        public void SetParentID(int iParentID)
        {
            m_iParentID = iParentID;
        }

        /// <summary>Adds the location under its parent; its ID, or the ID of the one of that name already there.</summary>
        public int Add()
        {
            VNDataStore oStore = m_oSession.GetUsersDataStore();
            // A location with the same short name under the same parent counts as already there:
            // its ID is taken, nothing is written, and FullName is left as it was.
            object oID = oStore.ExecuteScalar("SELECT [nID] FROM [Location] WHERE [nParentID] = ? AND [tShortName] = ?", m_iParentID, ShortName);
            if (oID != null)
            {
                return ID = Convert.ToInt32(oID);
            }
            // The full name is the parent's full name, a backslash and the short name; e.g. parent
            // USA\Texas and short name Austin give USA\Texas\Austin. When no parent is found, the
            // short name stands alone.
            VNLocation oParent = m_iParentID > 0 ? m_oSession.Locations.Get(m_iParentID) : null;
            FullName = oParent == null ? ShortName : oParent.FullName + "\\" + ShortName;
            // The next ID is found as in RolesMgr.Add: the current maximum plus one.
            ID = MqCenUtils.IfNullL(oStore.ExecuteScalar("SELECT IFNULL(MAX([nID]), 0) + 1 FROM [Location]"));
            // Level and Status are stored as their enum numbers; Country and City as the caller
            // set them.
            oStore.ExecuteQuery("INSERT INTO [Location] ([nID], [tName], [tShortName], [nLevel], [nParentID], [nStatus], [tCountry], [tCity]) VALUES (?, ?, ?, ?, ?, ?, ?, ?)",
                ID, FullName, ShortName, (int)Level, m_iParentID, (int)Status, Country, City);
            return ID;
        }

        /// <summary>The full name; with iLevels, only its last iLevels short names.</summary>
        public string ResolveFullName(int iLevels = 0)
        {
            // A null FullName is split as an empty name.
            string[] aNames = (FullName ?? "").Split('\\');
            // An iLevels of 0 or less gives FullName as it is. Otherwise Skip drops the leading
            // names: USA\Texas\Austin with iLevels 2 gives Texas\Austin, and with iLevels 5 Max
            // holds the skip at 0, giving the whole name.
            return iLevels <= 0 ? FullName : string.Join("\\", aNames.Skip(Math.Max(0, aNames.Length - iLevels)));
        }
    }

    public partial class VNLocationCollection
    {
        private readonly MqCensusSessionCore m_oSession;

        public VNLocationCollection(MqCensusSessionCore oSession)
        {
            m_oSession = oSession;
        }

        public VNLocation Get(int iID)
        {
            // Returns null when no row has this ID.
            return First("[nID] = ?", iID);
        }

        /// <summary>The location whose ID, full name or short name is sKey, or null.</summary>
        public VNLocation FirstWithAnyKey(string sKey)
        {
            int iID;
            // A key that parses as a number is tried as an ID first. When that finds nothing, or
            // the key is not a number, the full name and then the short name are tried; so a
            // location whose short name is 12 is found that way only if no location has ID 12.
            return (int.TryParse(sKey, out iID) ? Get(iID) : null) ?? GetByFullName(sKey) ?? GetByShortName(sKey);
        }

        /// <summary>The location with this full name ("Country\\City\\School"), or null.</summary>
        public VNLocation GetByFullName(string sFullName)
        {
            // COLLATE NOCASE makes the match ignore case, so usa\texas finds USA\Texas.
            return First("[tName] = ? COLLATE NOCASE", sFullName);
        }

        public VNLocation GetByShortName(string sShortName)
        {
            return First("[tShortName] = ? COLLATE NOCASE", sShortName);
        }

        /// <summary>The location named sName (under oParent when given), or null; with bCreate a missing one is added.</summary>
        public VNLocation FindMatchOrCreateInLevel(string sName, VNLocation oParent, Field oField, bool bCreate = false)
        {
            // The parent's ID is passed twice, once for each placeholder. With no parent it is 0,
            // so ? = 0 holds and a location under any parent matches; with a parent, only its
            // children match.
            VNLocation oFound = First("[tShortName] = ? COLLATE NOCASE AND (? = 0 OR [nParentID] = ?)", sName, oParent == null ? 0 : oParent.ID, oParent == null ? 0 : oParent.ID);
            if (oFound == null && bCreate)
            {
                // A created location is Active; its Level stays at the enum default, 0.
                oFound = new VNLocation(m_oSession) { ShortName = sName, Status = Role.Status.Active };
                oFound.SetParentID(oParent == null ? 0 : oParent.ID);
                oFound.Add();
                // The new location is read back by its ID, so the caller gets it as the store
                // holds it.
                oFound = Get(oFound.ID);
            }
            return oFound;
        }

        private VNLocation First(string sWhere, params object[] aValues)
        {
            // Callers pass only the condition and its values. ORDER BY nID LIMIT 1 makes the
            // lowest ID win when several rows match, and no matching row gives null.
            DataRow oRow = m_oSession.GetUsersDataStore().ExecuteQuery("SELECT * FROM [Location] WHERE " + sWhere + " ORDER BY [nID] LIMIT 1", aValues).Tables[0].Rows.Cast<DataRow>().FirstOrDefault();
            return oRow == null ? null : new VNLocation(m_oSession, oRow);
        }
    }
}
