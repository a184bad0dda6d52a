/*
 * Declares a contract that supplies available and installed widget lists as XML and gets or
 * replaces a settings string.
 */
using System.Xml.Linq;

namespace MqDashBoard
{
    public interface IDashBoardPreferences
    {
        XElement GetAvailableWidgets();
        XElement GetInstalledWidgets();
        string GetSettingsString();
        void SetSettingsString(string SettingsString);
    }
}
