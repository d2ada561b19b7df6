/*
 * Adds a null check that can be called as a method even on a null CommController.
 */
using VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector
{
    static class ControllersExtensions
    {
        public static bool IsNull(this CommController commController)
        {
            return commController == null;
        }
    }
}
