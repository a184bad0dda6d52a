/*
 * Adds to the asset classes a StateCode enum with the single value Active, and declares the asset
 * fields Organizational_Unit (ID 71) and State (ID 72).
 */
using VNDBUtils;

namespace MqCenCore
{
    public partial class AssetBase
    {
        /// <summary>The value is the asset's State.</summary>
        public enum StateCode
        {
            Active = 1
        }
    }

    public partial class Asset
    {
        public static partial class DtsFields
        {
            public static readonly DeclaredDtsField Organizational_Unit = new DeclaredDtsField(71, "Organizational_Unit");
            public static readonly DeclaredDtsField State = new DeclaredDtsField(72, "State");
        }
    }
}
