namespace TauPlugin.TauObjects
{
    /// <summary>
    /// The debug section; the hub never sends it, so TauNetwork only creates this packet.
    /// </summary>
    public class DebugPacket
    {
    }
}
