namespace Entities.Response
{
    /// <summary>A record found by its unique values.</summary>
    public class Asset
    {
        public int nId { get; set; }
        public string SerialNumber { get; set; }
        public string Tag { get; set; }
    }
}
