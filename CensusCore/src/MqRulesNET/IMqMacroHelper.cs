namespace MqRulesNET
{
    /// <summary>Resolves the macros of a text (a mail template's subject or body) with a user's values.</summary>
    public interface IMqMacroHelper
    {
        void Initialize(MqCenX20.IMqCenApp oCenApp, MqCenX20.CMqProject oProject);

        string ResolveMacros(int iUserID, string sText, bool bIsHtml);
    }
}
