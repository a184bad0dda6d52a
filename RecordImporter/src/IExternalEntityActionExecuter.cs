using MqCenCore;

namespace RecordImporter
{
    /// <summary>Carries out in the source the changes made to its entities here (the web app's Google client moves a device to its OU).</summary>
    public interface IExternalEntityActionExecuter
    {
        bool UpdateOU(DtsRecord asset, string newOU, ImportRule importRule);
    }
}
