using MqUtilsNET;

namespace ServiceCensusCore.RequestResponseEntities
{
    /// <summary>An outcome and the page to go to. As text it is its JSON, which is what a web action that returns it sends.</summary>
    public class StandardResponse
    {
        public bool Result { get; set; }
        public string Redirect { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            return VNString.JSON_Serialize(this);
        }
    }
}

namespace ServiceCensusCore.RequestResponseEntities.ResponseEntities
{
    /// <summary>A search's outcome: how many records it found and, when one, its ID and its web view's text.</summary>
    public class RecData
    {
        public int numRecsFound { get; set; }
        public int id { get; set; }
        public string xml { get; set; }
    }
}
