using System.Collections.Generic;

namespace TauPlugin.TauObjects
{
    /// <summary>
    /// One module of an observation section: its serial, its readings and, where the mapping
    /// names it, its signal.
    /// </summary>
    public class Module
    {
        public ushort serial;
        public List<float> readings = new List<float>();
        public string signal;
    }
}
