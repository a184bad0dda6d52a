using System;
using System.Collections.Generic;
using System.Linq;
using MqDBTools404;

namespace VNDBUtils
{
    /// <summary>
    /// The stored choices of a field: the tChoices ("ID|Name;...") of its row in its project's tblFields, and when they
    /// were last imported (dChoicesImported).
    /// </summary>
    public class ChoiceTable
    {
        protected CMqField Field { get; set; }

        /// <summary>When the choices were last imported, or DateTime.MinValue.</summary>
        public DateTime GetLatestImportedTS()
        {
            DateTime dImported;
            return Field != null && DateTime.TryParse(MqCenUtilsNET.MqCenUtils.IfNull(Store().ExecuteScalar("SELECT [dChoicesImported] FROM [tblFields] WHERE [nID] = ?", Field.FieldID)), out dImported)
                ? dImported : DateTime.MinValue;
        }

        /// <summary>
        /// Adds the names that are not choices yet, each with a new ID; with bReplace the choices not named are dropped.
        /// The choices keep their IDs, and the import is stamped now.
        /// </summary>
        public void AddChoicesToDB(IEnumerable<string> aNames, bool bReplace)
        {
            List<string> lstNames = aNames.Where(n => !string.IsNullOrEmpty(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            List<string[]> lstChoices = (Field.Choices ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Split('|'))
                .Where(c => !bReplace || lstNames.Contains(c.Length > 1 ? c[1] : "", StringComparer.OrdinalIgnoreCase)).ToList();
            int iNextID = lstChoices.Select(c => MqCenUtilsNET.MqCenUtils.IfNullL(c[0])).DefaultIfEmpty(0).Max() + 1;
            foreach (string sName in lstNames.Where(n => !lstChoices.Any(c => c.Length > 1 && string.Equals(c[1], n, StringComparison.OrdinalIgnoreCase))))
            {
                lstChoices.Add(new[] { (iNextID++).ToString(), sName });
            }
            Field.Choices = string.Join(";", lstChoices.Select(c => string.Join("|", c)));
            Store().ExecuteQuery("UPDATE [tblFields] SET [tChoices] = ?, [dChoicesImported] = ? WHERE [nID] = ?", Field.Choices, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Field.FieldID);
        }

        private VNDataStore Store()
        {
            return new VNDataStore(Field.DataStore);
        }
    }
}
