using System;
using System.IO;
using System.Text;
using MqDBTools404;
using VNDBUtils;

namespace CensusExample
{
    /// <summary>
    /// Lays out a census folder for tries: the session-info file that names it, the stores made from the shipped
    /// schema, one user and one project.
    /// </summary>
    public static class CensusFolder
    {
        public const string SESSION_INFO_FILE = "CenInfoSession.xml";

        /// <summary>Creates the folder (or adds to it) and returns the path of its session-info file.</summary>
        public static string Create(string sFolder, string sUser, string sPassword, string sProject)
        {
            sFolder = Path.GetFullPath(sFolder);
            Directory.CreateDirectory(sFolder);
            string sSessionFile = Path.Combine(sFolder, SESSION_INFO_FILE);
            File.WriteAllText(sSessionFile, "<CenSessionInfo><CensusFolder>.</CensusFolder></CenSessionInfo>");
            AddUser(sFolder, sUser, sPassword, sUser + "@localhost");
            var oLicenses = Store(sFolder, cenDataStoreType.cenLicenses, "Licenses.db");
            if (oLicenses.ExecuteScalar("SELECT [nID] FROM [tblProjects] WHERE [tName] = ?", sProject) == null)
            {
                oLicenses.ExecuteQuery("INSERT INTO [tblProjects] ([nID], [tName], [nTemplateID], [nBaseProjectID]) VALUES ((SELECT IFNULL(MAX([nID]), 0) + 1 FROM [tblProjects]), ?, 1, -1)", sProject);
            }
            Store(sFolder, cenDataStoreType.cenCensusWeb, "CensusWeb.db");
            return sSessionFile;
        }

        /// <summary>Adds a user whose password is kept as this build keeps encrypted values (base64 of its text); returns its ID.</summary>
        public static int AddUser(string sFolder, string sUser, string sPassword, string sEmail)
        {
            var oUsers = Store(sFolder, cenDataStoreType.cenUsers, "Users.db");
            string sEncrypted = Convert.ToBase64String(Encoding.UTF8.GetBytes(sPassword));
            oUsers.ExecuteQuery("INSERT INTO [tblUser] ([nID], [tUserName], [tPassword], [Accessible_To], [tEmailName]) VALUES ((SELECT IFNULL(MAX([nID]), 0) + 1 FROM [tblUser]), ?, ?, 'All', ?)", sUser, sEncrypted, sEmail);
            return Convert.ToInt32(oUsers.ExecuteScalar("SELECT MAX([nID]) FROM [tblUser]"));
        }

        private static VNDataStore Store(string sFolder, cenDataStoreType eType, string sFile)
        {
            return new VNDataStore(new CMqDataStore(eType, Path.Combine(sFolder, sFile)));
        }
    }
}
