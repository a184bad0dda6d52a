using VNDBUtils;

namespace MqCenCore
{
    public partial class ImportRule
    {
        /// <summary>True when the rule's EntitiesToSynchronize has Users (a Google integration then syncs its users).</summary>
        public bool SyncUsers
        {
            get
            {
                Field oField = Project.Fields.GetField(ConfigurationItem.DtsFields.EntitiesToSynchronize);
                MultiChoiceValues oEntities = DtsRecord.GetFieldValueMC(ConfigurationItem.DtsFields.EntitiesToSynchronize);
                return oField != null && oEntities != null && oEntities.ValueIDs(oField).Contains((int)ConfigurationItem.DtsFields.SyncEntities.Users);
            }
        }
    }

    public partial class ConfigurationItem
    {
        public static partial class DtsFields
        {
            /// <summary>A Google integration's search terms for the users it reads (Google's user query syntax).</summary>
            public static readonly DeclaredDtsField Filter = new DeclaredDtsField(201, "Filter");
            /// <summary>The Google OU of a Google integration's lost devices.</summary>
            public static readonly DeclaredDtsField LostOU = new DeclaredDtsField(202, "LostOU");
        }
    }

    public partial class UserAccount
    {
        /// <summary>The service that signed a user in (ExternalUserAccount.Authentication).</summary>
        public enum AuthenticationSource
        {
            Census = 0,
            AzureAD = 1,
            Google = 2
        }
    }

    public partial class ExternalLogonInfo
    {
        public ExternalLogonInfo()
        {
            UserAccount = new ExternalUserAccount();
        }

        /// <summary>The account the other service knows the user by.</summary>
        public ExternalUserAccount UserAccount { get; private set; }
    }

    /// <summary>A user as another service (Google) gives it at sign-in.</summary>
    public class ExternalUserAccount
    {
        public string UserName { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string PictureURL { get; set; }
        public string ExternalID { get; set; }
        /// <summary>A UserAccount.AuthenticationSource.</summary>
        public int Authentication { get; set; }
        public string[] Groups { get; set; }
    }
}
