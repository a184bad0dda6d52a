using VNDBUtils;

namespace MqCenCore
{
    public partial class Asset
    {
        public static partial class DtsFields
        {
            /// <summary>The ID of the user account the asset is assigned to.</summary>
            public static readonly DeclaredDtsField AssignedUser = new DeclaredDtsField(132, "AssignedUser");
        }

        private readonly VNProject m_oProject;

        /// <summary>The asset that is the project's record with this ID, with its serial number.</summary>
        public Asset(VNProject oProject, int iID) : base(oProject)
        {
            m_oProject = oProject;
            ID = iID;
            SerialNumber = oProject.Records.GetRecord(iID)?.GetFieldValueS(DtsFields.SerialNumber);
        }

        /// <summary>The key (logon name, e-mail or external ID) of the user the source names as the asset's primary user.</summary>
        public string PrimaryUser { get; set; }

        /// <summary>Assigns the asset (made with its project and ID) to the account.</summary>
        public void Assign(UserAccount oUser)
        {
            m_oProject.Records.GetRecord(ID).UpdateField(DtsFields.AssignedUser.ID, oUser.ID);
        }
    }
}
