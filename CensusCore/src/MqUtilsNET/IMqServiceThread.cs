namespace MqUtilsNET
{
    /// <summary>
    /// A service's worker thread, as the work it runs sees it: Running turns false when the service stops.
    /// </summary>
    public interface IMqServiceThread
    {
        bool Running { get; }
    }
}
