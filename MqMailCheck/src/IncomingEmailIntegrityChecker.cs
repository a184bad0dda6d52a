/*
 * Start has an empty body, so calling it does nothing.
 */
using MqCenCore;
using MqRulesNET;
using Chilkat;
using MqUtilsNET;
using VNDBUtils;

namespace MqMailCheck
{
    class IncomingEmailIntegrityChecker
    {
        public void Start()
        {
        }

    }
}
