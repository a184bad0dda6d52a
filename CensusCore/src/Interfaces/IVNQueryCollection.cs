/*
 * Declares a COM-visible contract for queries loaded from a CMqDataStore and fetched or checked by
 * id.
 */
using System;
using System.Runtime.InteropServices;
using MqDBTools404;

namespace CensusCore.Interfaces
{
    [Guid("78386952-F651-4647-8B2F-FF519021DA20")]
    public interface IVNQueryCollection
    {
        bool Load(CMqDataStore dsDef);
        Query Item(int ID);
        bool Exists(int ID);
    }
}
