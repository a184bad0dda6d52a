using System;
using MqDBTools404;
using System.Runtime.InteropServices;
using CensusCore.Interfaces;
using System.Text.RegularExpressions;
using System.Data.OleDb;
using CensusCore.Common;
using CensusCore.Struct;
using MqCenUtilsNET;
using MqCenX20;

namespace CensusCore
{
    [GuidAttribute("6CA9794C-2FEB-4882-8BBD-347AE52E9A28")]
    public class Formula : CensusCore.Interfaces.IMqFormula
    {

        private string _PatternTable = string.Empty;
        private string _TablePatternField = string.Empty;
        private string _TablePatternReplaceField = string.Empty;
        private string _TableConditionField = string.Empty;
        private string _ConditionValue = string.Empty;
        private string _PatternReplace = string.Empty;
        private int _DefaultFormulaID;
        private int _DefaultFormulaReplaceID;
        private string _UniquenessField = string.Empty;
        private string _UniquenessTable = string.Empty;
        private bool _IsEmail;
        const char PATTERN_SEPARATOR = ';';
        const string AMOUNT_FORMULA_AND_FORMULAREPLACE_DIFFER = "The amount of formulas and the amount of pattern replace criterias are different.";
        const string MSG_MISSING_PATTERN_INFO = "There are missing parameters to retrieve the formula.";
        const string MSG_EMPTY_SETTINGS_PATTERN_ID = "The default formula was not passed correctly.";
        private CMqDataStore _dataStoreUsers = new CMqDataStore();
        private CMqDataStore _dataStoreLicense = new CMqDataStore();
        private cenDSConnectionReturnEnum refDSCon = cenDSConnectionReturnEnum.cenDSEnsureOpenConnection;

        /// <summary>
        /// Table which contains the pattenrs to be applied
        /// <remarks>RuleManager expects at return this string, but it is not implemented</remarks>
        /// </summary>
        public string PatternTable
        {
            get
            {
                return _PatternTable;
            }
            set
            {
                _PatternTable = value;
            }
        }

        /// <summary>
        /// Field of the table with pattern's string
        /// </summary>
        public string TablePatternField
        {
            get
            {
                return _TablePatternField;
            }
            set
            {
                _TablePatternField = value;
            }
        }

        /// <summary>
        /// Field of the table with pattern's replace string
        /// </summary>
        public string TablePatternReplaceField
        {
            get
            {
                return _TablePatternReplaceField;
            }
            set
            {
                _TablePatternReplaceField = value;
            }
        }
        /// <summary>
        /// Field of the table to apply the condition
        /// <remarks>The format must be [tablename].[fieldname]</remarks>
        /// </summary>
        public string TableConditionField
        {
            get
            {
                return _TableConditionField;
            }
            set
            {
                _TableConditionField = value;
            }
        }

        /// <summary>
        /// Value for applying the condition
        /// </summary>
        public string ConditionValue
        {
            get
            {
                return _ConditionValue;
            }
            set
            {
                _ConditionValue = value;
            }
        }

        /// <summary>
        /// RuleManager expects the string that will be used as replace, using a setting or a constant. Unused for now.
        /// </summary>
        public string PatternReplace
        {
            get
            {
                return _PatternReplace;
            }
            set
            {
                _PatternReplace = value;
            }
        }

        /// <summary>
        /// Setting ID if we want to use a setting instead of a constant
        /// </summary>
        public int DefaultFormulaID
        {
            get
            {
                return _DefaultFormulaID;
            }
            set
            {
                _DefaultFormulaID = value;
            }
        }

        /// <summary>
        /// Setting ID if we want to use the replace data from a setting, instead of a constant data.
        /// </summary>
        public int DefaultFormulaReplaceID
        {
            get
            {
                return _DefaultFormulaReplaceID;
            }
            set
            {
                _DefaultFormulaReplaceID = value;
            }
        }

        /// <summary>
        /// Name of the uniqueness field to be tested for duplicated data.
        /// </summary>
        public string UniquenessField
        {
            get
            {
                return _UniquenessField;
            }
            set
            {
                _UniquenessField = value;
            }
        }

        /// <summary>
        /// Name of the uniqueness table to be tested for duplicated data.
        /// </summary>
        public string UniquenessTable
        {
            get
            {
                return _UniquenessTable;
            }
            set
            {
                _UniquenessTable = value;
            }
        }

        public bool IsEmail
        {
            get
            {
                return _IsEmail;
            }
            set
            {
                _IsEmail = value;
            }
        }

        /// <summary>
        /// Datastore connected with Project
        /// </summary>
        /// <param name="pDSUsers">Datastore to use for verify duplicate data</param>
        public void Initialize(CMqDataStore pDSUsers, CMqDataStore pDSLic)
        {
            _dataStoreUsers = pDSUsers;
            _dataStoreLicense = pDSLic;
        }

        /// <returns>Resolved string</returns>
        public string ResolveFormula(string strInfo)
        {
            //this method will apply the patterns and pattern replace stringss to the passed parameter informations
            Patterns[] toApply = null;
            string newInfo = string.Empty;
            string newInfoBackup = string.Empty;
            int buscoCount = 0;
            // The fallback loop below stops once buscoCount passes this cap, so a name may come
            // back still taken if every numbered variant up to here exists.
            int iLoopCounterMax = 50; //無限ループを防止するため、上限を50回とする
            // A stored pattern from the condition table wins; the settings pair is used only when
            // GetPattern returns null.
            toApply = GetPattern();
            //ПроверитьSettings
            if (toApply == null)
                toApply = GetDefaultPattern(_DefaultFormulaID, _DefaultFormulaReplaceID);

            // An empty input skips every pattern and the method returns an empty string.
            if (strInfo != string.Empty)
            {
                // Patterns are tried in order and the first candidate not found in the uniqueness
                // table is returned as is.
                foreach (Patterns pattern in toApply)
                {

                    //devolvido del resultado del conjunto de caracteres(<pattern>)
                    Regex match = new Regex(pattern.Pattern, RegexOptions.IgnoreCase);
                    //パターンの置換部分(<patternReplace>)から出力されたデフォルト文字列
                    newInfo = match.Replace(strInfo, pattern.PatternReplace).ToLower();
                    //Ya se encontró una coincidencia, grabamos lo que proceso.
                    if (!ExistsInDatabase(newInfo))
                    {
                        //Si devuelve FALSE es que no hay ninguna otra como esa
                        break;
                    }


                    //重複データが見つかった際は、文字列のバックアップをとる
                    newInfoBackup = newInfo;
                    // Clearing newInfo marks this candidate as taken; the code after the loops
                    // treats an empty newInfo as every candidate being taken.
                    newInfo = "";

                    //Mediante Debug FOR los esquemas tipo...CuentaCorreo[Número].[Dominio] Que tendría como parámetro otro registro de la key numérica.
                    if (newInfo.Equals(""))
                    {
                        // The upper bound is the length of the first run of letters in the input,
                        // so a pattern with a {n} quantifier is retried with n = 2, 3 and so on,
                        // up to that length.
                        for (int i = 2; i <= Regex.Match(strInfo, "([a-zA-Z]+)").Value.Length; i++)
                        {
                            // Only patterns containing a single-digit quantifier such as {1} are
                            // widened; other patterns skip this loop.
                            if (Regex.Match(pattern.Pattern, "{\\d}").Success)
                            {
                                Regex campoMatch = new Regex("{\\d}");
                                // For example, a pattern "^(\w{1})\w*\s(\w+)" becomes
                                // "^(\w{2})\w*\s(\w+)" on the first pass.
                                Regex widenedMatch = new Regex(campoMatch.Replace(pattern.Pattern, "{" + i.ToString() + "}"), RegexOptions.IgnoreCase);
                                newInfo = widenedMatch.Replace(strInfo, pattern.PatternReplace).ToLower();
                                //Ya se encontró una coincidencia, grabamos lo que proceso.
                                if (!ExistsInDatabase(newInfo, out buscoCount))
                                {
                                    //Si devuelve FALSE es que no hay ninguna otra como esa
                                    break;
                                }

                                //重複データが見つかった際は、文字列のバックアップをとる
                                newInfoBackup = newInfo;
                                newInfo = "";
                                
                            }
                        }
                    }
                    //重複データが見つかった場合、別のパターンへと移行する
                    if (!newInfo.Equals(""))
                        break;
                }
                //Aquí, newInfo es Blanco.
                //-> 適応されるパターンがなかった。
                //newInfo = ""となる条件は、重複データが見つかることであるため、
                //newInfooは空文字列、newInfoBackupにのみ文字列が格納された状態となる。
                //つまり、その状態であるなら、有効な置換文字列は確定しているということである。
                if (newInfo.Equals(""))
                {
                    // The last taken candidate becomes the base for the numeric suffix.
                    newInfo = newInfoBackup; //backupの文字列を当てはめる
                    //ExistsInDatabase によって最後に見つかった行数取得
                    //Como puede volver de la función anterior en -1 lo arreglo para avisar del error.
                    if (buscoCount > 0)
                    {
                        // The count is lowered by one because the do loop adds one before its
                        // first check, so the first suffix tried equals the last count found.
                        buscoCount = buscoCount - 1;
                    }
                    //Aquí, Todas las exencionales tienen conflicto, procedemos a buscar el nombre númerico menor disponible.
                    do
                    {
                        buscoCount = buscoCount + 1;
                        if ((newInfoBackup.IndexOf('@') > 0) & IsEmail)
                            newInfo = newInfoBackup.Replace('@'.ToString(), buscoCount.ToString() + '@');
                        else
                            newInfo = newInfoBackup + buscoCount.ToString();
                        //Si sigue habiendo conflicto y el valor es menor del último de la tabla, repetimos la búsqueda
                    } while ((ExistsInDatabase(newInfo)) & (buscoCount <= iLoopCounterMax));
                }
            }
            return newInfo;
        }

        /// <summary>
        /// Returns null when ConditionValue is empty or no usable row matches, which makes the
        /// caller fall back to the settings pattern.
        /// </summary>
        private Patterns[] GetPattern()
        {
            string strQuery = string.Empty;
            ADODB.Recordset oRs = new ADODB.Recordset();
            Patterns[] toReturn = null;
            object iRecords = null;

            if (_ConditionValue != "")
            {
                if (_TablePatternField.Equals(string.Empty) || _TablePatternReplaceField.Equals(string.Empty) || _PatternTable.Equals(string.Empty) || _TableConditionField.Equals(string.Empty))
                {
                    throw new Exception(MSG_MISSING_PATTERN_INFO);
                }
                // Table and field names are formatted into the SQL text directly; only the
                // condition value is sent as a parameter.
                strQuery = string.Format("SELECT {0}, {1} FROM {2} WHERE {3} = ?", _TablePatternField, _TablePatternReplaceField, _PatternTable, _TableConditionField);

                try
                {
                    try
                    {
                        string strConditionValue = _ConditionValue ?? string.Empty;
                        ADODB.Command oCmd = new ADODB.Command();
                        oCmd.ActiveConnection = _dataStoreUsers.GetConnection(ref refDSCon);
                        oCmd.CommandText = strQuery;
                        oCmd.CommandType = ADODB.CommandTypeEnum.adCmdText;
                        // The parameter size is at least 1 because ADO rejects a zero-length
                        // variable-width parameter.
                        oCmd.Parameters.Append(oCmd.CreateParameter("ConditionValue", ADODB.DataTypeEnum.adVarWChar, ADODB.ParameterDirectionEnum.adParamInput, Math.Max(strConditionValue.Length, 1), strConditionValue));
                        object oParams = Type.Missing;
                        oRs = oCmd.Execute(out iRecords, ref oParams, (int)ADODB.CommandTypeEnum.adCmdText);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(ex.Message + ex.Source);
                    }

                    // Only the first row is read, and both columns must be non-blank, or no
                    // pattern is returned.
                    if (!oRs.EOF == true && !oRs.Fields[0].Value.ToString().Trim().Equals(string.Empty) && !oRs.Fields[1].Value.ToString().Trim().Equals(string.Empty))
                        toReturn = CreatePatternsArray(oRs.Fields[0].Value.ToString(), oRs.Fields[1].Value.ToString());
                }
                finally
                {
                    MqCenUtils.CloseRecordsetADO(oRs);
                }
            }

            return toReturn;
        }

        private Patterns[] GetDefaultPattern(int intSettingPatternID, int intSettingPatternReplaceID)
        {
            // Both setting IDs must be non-zero; zero means no default formula was configured.
            if (intSettingPatternID.Equals(0) || intSettingPatternReplaceID.Equals(0))
            {
                throw new Exception(MSG_EMPTY_SETTINGS_PATTERN_ID);
            }
            return CreatePatternsArray(GetSettingsValue(intSettingPatternID), GetSettingsValue(intSettingPatternReplaceID));
        }

        private string GetSettingsValue(int intSettingID)
        {
            string strQuery = string.Empty;
            ADODB.Recordset oRs = new ADODB.Recordset();
            object iRecords = null;

            // Settings are read from the license data store, not the users store.
            strQuery = string.Format("SELECT {0} FROM {1} WHERE {2} = {3}", "tValue", "tblSettings", "nID", intSettingID);

            try
            {
                try
                {
                    oRs = _dataStoreLicense.GetConnection(ref refDSCon).Execute(strQuery, out iRecords, (int)ADODB.CommandTypeEnum.adCmdText);
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message + ex.Source);
                }

                if (!oRs.EOF == true)
                    return oRs.Fields[0].Value.ToString();

                // A missing setting yields an empty string, which splits into one empty pattern.
                return string.Empty;
            }
            finally
            {
                MqCenUtils.CloseRecordsetADO(oRs);
            }
        }

        /// <summary>
        /// Both strings are split on ';' and paired by position; for example "a;b" with "x;y" gives
        /// two patterns, and unequal counts throw.
        /// </summary>
        private Patterns[] CreatePatternsArray(string pPattern, string pPatternReplace)
        {
            string[] arrPattern = null;
            string[] arrPatternReplace = null;
            Patterns[] arrReturn = null;
            arrPattern = pPattern.Split(PATTERN_SEPARATOR);
            arrPatternReplace = pPatternReplace.Split(PATTERN_SEPARATOR);
            //Si el resultado del split ers diferente
            if (arrPattern.Length == arrPatternReplace.Length)
            {
                arrReturn = new Patterns[(arrPattern.Length)];
                for (int i = 0; i < arrPattern.Length; i++)
                {
                    arrReturn[i] = new Patterns();
                    arrReturn[i].Pattern = arrPattern[i];
                    arrReturn[i].PatternReplace = arrPatternReplace[i];
                }
            }
            else
                throw new Exception(AMOUNT_FORMULA_AND_FORMULAREPLACE_DIFFER);

            return arrReturn;
        }

        private bool ExistsInDatabase(string strSearchString)
        {
            //this method serves as a replacement for former GetLastRecords() method.
            int intCount = 0;
            return ExistsInDatabase(strSearchString, out intCount);
        }

        private bool ExistsInDatabase(string strSearchString, out int intAmount)
        {
            //out.intAmount=次のデータの最大の番号としているが、実態はそうなっていない。

            //返却結果と、行数をチェックし、
            string strQuery = string.Empty;
            ADODB.Recordset oRs = new ADODB.Recordset();
            object iRecords = null;

            //2016年 ユーザーメールアドレスの重複データの判定を行う際、LIKE演算子に「%」を用いると、存在するユーザーメールアドレスorLoginIDが
            //重複データなしと判定されてしまうことが判明し、これは単なるSQLの脆弱性についての対応であるが、
            //未使用テーブルとの調整や他開発者の影響の有無等が不明であるため、この形で運用する。

            intAmount = 0;
            // Single quotes are doubled so the value stays a single SQL string literal; the match
            // is exact, not LIKE.
            strQuery = string.Format("SELECT COUNT(0) FROM {0} WHERE {1} = '{2}'", UniquenessTable, UniquenessField, (strSearchString ?? string.Empty).Replace("'", "''"));
            try
            {
                try
                {
                    oRs = _dataStoreUsers.GetConnection(ref refDSCon).Execute(strQuery, out iRecords, (int)ADODB.CommandTypeEnum.adCmdText);
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message + ex.Source);
                }
                if (!oRs.EOF == true)
                {
                    // intAmount holds the row count of that exact value, not a next free number.
                    intAmount = (int)oRs.Fields[0].Value;
                    MqCenUtils.CloseRecordsetADO(oRs);
                    if (intAmount > 0)
                    {
                        return true;
                    }
                    return false;
                }
                else
                {
                    return false;
                }
            }
            finally
            {
                MqCenUtils.CloseRecordsetADO(oRs);
            }
        }

    }
}
