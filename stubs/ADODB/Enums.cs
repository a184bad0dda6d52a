// Stand-in for Microsoft's ADODB interop library (ADO): the enums the callers use, with ADO's values.
namespace ADODB
{
    public enum LockTypeEnum
    {
        adLockUnspecified = -1,
        adLockReadOnly = 1,
        adLockPessimistic = 2,
        adLockOptimistic = 3,
        adLockBatchOptimistic = 4
    }

    public enum CursorTypeEnum
    {
        adOpenUnspecified = -1,
        adOpenForwardOnly = 0,
        adOpenKeyset = 1,
        adOpenDynamic = 2,
        adOpenStatic = 3
    }

    public enum CommandTypeEnum
    {
        adCmdUnspecified = -1,
        adCmdText = 1,
        adCmdTable = 2,
        adCmdStoredProc = 4,
        adCmdUnknown = 8,
        adCmdFile = 256
    }

    /// <summary>
    /// Lists only a few of ADO's data types; others such as adDouble are absent here.
    /// </summary>
    public enum DataTypeEnum
    {
        adEmpty = 0,
        adInteger = 3,
        adDate = 7,
        adBoolean = 11,
        adVarChar = 200,
        adVarWChar = 202
    }

    public enum ParameterDirectionEnum
    {
        adParamUnknown = 0,
        adParamInput = 1,
        adParamOutput = 2,
        adParamInputOutput = 3,
        adParamReturnValue = 4
    }
}
