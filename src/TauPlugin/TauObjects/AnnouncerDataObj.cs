namespace TauPlugin.TauObjects
{
    /// <summary>
    /// What the hub's announcement tells: the address it was sent from.
    /// </summary>
    public class AnnouncerDataObj
    {
        public string HubIP;
    }
}
