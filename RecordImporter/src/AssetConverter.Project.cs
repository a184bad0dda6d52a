using MqCenCore;

namespace RecordImporter
{
    public partial class AssetConverter<S, U>
    {
        private readonly VNProject _projectAssets;

        /// <summary>Fills what a converter of a source type takes from its items, before the mapped fields; none here.</summary>
        public virtual void FillSpecificData(S source, AssetBase target)
        {
        }
    }
}
