/*
 * Declares a private VNProject field that every part of this partial class can use.
 */
using MqCenCore;

namespace RecordImporter
{
    public partial class GoogleAssetImporter
    {
        private VNProject _assetProject;
    }
}
