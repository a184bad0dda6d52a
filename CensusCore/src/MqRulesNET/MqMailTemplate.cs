namespace MqRulesNET
{
    /// <summary>A mail template: a row of tblMailTemplates in the licences store.</summary>
    public class MqMailTemplate
    {
        public string Subject { get; set; }
        public string BodyText { get; set; }
        public string CC { get; set; }
        public bool HTMLBody { get; set; }

        /// <summary>The paths of the files to attach (a string[]), or null.</summary>
        public object Attachments { get; set; }
    }
}
