/*
 * Declares a COM-visible contract for a query's id and caption and its default layout and sort
 * ids.
 */
using System;
using System.Runtime.InteropServices;

namespace CensusCore.Interfaces
{
    [Guid("2184050B-0CB1-462B-AA26-97129A845BFB")]
    public interface IVNQuery
    {
        int ID { get; set; }
        string Caption { get; set; }
        int DefaultLayoutID { get; set; }
        int DefaultSortID { get; set; }
    }
}
