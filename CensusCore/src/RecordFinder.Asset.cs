namespace CensusCore
{
    /// <summary>
    /// A record that RecordFinder.FindRecordByLocation found by its unique values. It is kept in RecordFinder's own
    /// namespace: the web app's controllers import Entities.* and MqCenCore together, where MqCenCore.Asset is the asset.
    /// </summary>
    public class Asset
    {
        public int nId { get; set; }
        public string SerialNumber { get; set; }
        public string Tag { get; set; }
    }
}
