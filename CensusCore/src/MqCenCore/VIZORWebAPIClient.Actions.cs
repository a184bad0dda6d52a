namespace MqCenCore
{
    public partial class VIZORWebAPIClient
    {
        /// <summary>The services whose queued device actions the web app runs.</summary>
        public enum Service
        {
            Google
        }

        /// <summary>Asks the web app to run the queued Google device actions (GSuite/ExecutePendingActions).</summary>
        public void ExecutePendingActions(Service eService)
        {
            Get("GSuite/ExecutePendingActions");
        }
    }
}
