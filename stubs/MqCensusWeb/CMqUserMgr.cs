// Stand-in for the product's MqCensusWeb COM library: the user manager, reading tblUser of the users store.
using System;
using ADODB;
using MqDBTools404;

namespace MqCensusWeb
{
    public class CMqUserMgr
    {
        private CMqDataStoreCollection m_oDataStores;

        /// <summary>Takes the data stores (a CMqDataStoreCollection) that the user rows are read from.</summary>
        public void InitializeEx(ref object oDataStores)
        {
            m_oDataStores = (CMqDataStoreCollection)oDataStores;
        }

        /// <summary>The tblUser row of the user; EOF when there is none.</summary>
        public Recordset GetUserInfoByID(ref int iUserID)
        {
            CMqDataStore oStore = m_oDataStores == null ? null : m_oDataStores.Item(cenDataStoreType.cenUsers);
            if (oStore == null)
            {
                throw new InvalidOperationException("The user manager has no users data store; call InitializeEx first.");
            }
            cenDSConnectionReturnEnum eMode = cenDSConnectionReturnEnum.cenDSEnsureOpenConnection;
            Command oCmd = new Command();
            oCmd.ActiveConnection = oStore.GetConnection(ref eMode);
            oCmd.CommandText = "SELECT * FROM [tblUser] WHERE [nID] = ?";
            oCmd.CommandType = CommandTypeEnum.adCmdText;
            oCmd.Parameters.Append(oCmd.CreateParameter("nID", DataTypeEnum.adInteger, ParameterDirectionEnum.adParamInput, 4, iUserID));
            object oAffected;
            object oParams = Type.Missing;
            return oCmd.Execute(out oAffected, ref oParams, (int)CommandTypeEnum.adCmdText);
        }
    }
}
