/*
 * Holds an unsigned ms value and a double pos value, both set by the constructor.
 */
namespace VitalsBridgeConnector.model
{
    class LungPos
    {
        internal ulong ms;
        internal double pos;
        internal LungPos(ulong ms, double pos)
        {
            this.ms = ms;
            this.pos = pos;
        }
    }
}
