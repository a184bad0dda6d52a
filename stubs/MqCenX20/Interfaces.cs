// Stand-in for the census engine's MqCenX20 COM server: the interop interfaces its callers use.
using System.Runtime.InteropServices;
using MqDBTools404;

namespace MqCenX20
{
    [ComImport, Guid("0B6C2A51-6E0F-4F43-9B38-5C51E1B0A001")]
    public interface IMqCenApp
    {
        bool OpenSession(ref string User, ref string Password, ref object SessionInfoFile, ref string RegistryProfile);
        void CloseSession();
        CMqProject OpenProject(ref object ProjectName, [Optional] ref bool ServerFiles);
        string User { get; }
        CMqDataStoreCollection DataStores { get; }
        CMqProject CurrentProject { get; }
        object Authenticator { get; }
    }

    [ComImport, Guid("0B6C2A51-6E0F-4F43-9B38-5C51E1B0A002"), CoClass(typeof(CMqCensusSessionClass))]
    public interface CMqCensusSession : IMqCenApp
    {
        int LogonType { get; set; }
        bool Authenticate { get; set; }
    }

    [ComImport, Guid("0B6C2A51-6E0F-4F43-9B38-5C51E1B0A003")]
    public interface _CMqProject
    {
        int ProjectID { get; }
        string Name { get; }
        void CloseProject();
        CMqDataStoreCollection GetAllDataStores();
        CMqDataStoreCollection DataStores { get; }
        CMqFieldCollection Fields { get; }
        object Record { get; }
    }

    [ComImport, Guid("0B6C2A51-6E0F-4F43-9B38-5C51E1B0A004"), CoClass(typeof(CMqProjectClass))]
    public interface CMqProject : _CMqProject
    {
    }

    [ComImport, Guid("0B6C2A51-6E0F-4F43-9B38-5C51E1B0A005"), CoClass(typeof(CMqSessionInfoClass))]
    public interface CMqSessionInfo
    {
        string DEFAULT_SESSION_INFO_FILE_NAME { get; }
        string GetCenSessionXMLPath(ref string CandidatePath);
    }

    /// <summary>The values are the nID of the setting's row in tblSettings.</summary>
    public enum cenSetting
    {
        cenSetting_MailAddress = 1,
        cenSetting_HourLimit = 2,
        cenSetting_SMTPServer = 3,
        cenSetting_SMTPPort = 4
    }
}
