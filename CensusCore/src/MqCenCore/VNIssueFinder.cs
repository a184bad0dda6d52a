using CensusCore;

namespace MqCenCore
{
    /// <summary>The record finder (CensusCore.RecordFinder, whose logs still name it VNIssueFinder) as the web app names it.</summary>
    public class VNIssueFinder : RecordFinder
    {
    }
}
