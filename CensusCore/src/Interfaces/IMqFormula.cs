/*
 * Declares a COM-visible contract, fixed by its Guid, for a formula resolver. Callers set the
 * pattern table, field, condition, default-id and uniqueness properties and call Initialize with
 * two CMqDataStore objects. They then pass a string to ResolveFormula and get a string back. The
 * interface itself enforces no call order.
 */
using System;
using System.Runtime.InteropServices;
using MqDBTools404;

namespace CensusCore.Interfaces
{
    [Guid("E07D3268-F375-48ED-89E3-D342E0E60BE4")]
    public interface IMqFormula
    {
        string ResolveFormula(string strEmailInfo);

        void Initialize(CMqDataStore pDSUsers, CMqDataStore pDSLic);

        string PatternTable { get; set; }

        string TablePatternField { get; set; }

        string TablePatternReplaceField { get; set; }

        string TableConditionField { get; set; }

        string ConditionValue { get; set; }

        string PatternReplace { get; set; }

        int DefaultFormulaID { get; set; }

        int DefaultFormulaReplaceID { get; set; }

        string UniquenessField { get; set; }

        string UniquenessTable { get; set; }

        bool IsEmail { get; set; }
    }
}
