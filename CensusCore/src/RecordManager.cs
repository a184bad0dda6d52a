/*
 * Wraps a census session, kept in a private field set once by the constructor.
 */
using System.Data.SqlClient;

namespace CensusCore
{
    public class RecordManager
    {
        private CensusSessionCore _CensusSessionCore;
        public RecordManager(CensusSessionCore censusSessionCore)
        {
            this._CensusSessionCore = censusSessionCore;
        }

    }
}
