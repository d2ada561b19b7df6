/*
 * Holds an integer i and a RespStateType value, both set by the constructor and visible within the
 * assembly.
 */
using VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector.model
{
    class RespInflectPt
    {
        internal int i;
        internal RespStateType respState;
        internal RespInflectPt(int i, RespStateType r)
        {
            this.i = i;
            this.respState = r;
        }
    }
}
