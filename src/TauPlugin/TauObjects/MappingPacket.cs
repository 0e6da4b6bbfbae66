/*
 * Turns the mapping section's UTF-8 text into a serial-to-name dictionary, replacing the previous
 * contents, and marks itself initialized.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TauPlugin.TauObjects
{
    /// <summary>
    /// The mapping section: one "serial=name" line per mapped module, serial in lowercase hex.
    /// </summary>
    public class MappingPacket
    {
        public bool initialized;
        public Dictionary<string, string> signals = new Dictionary<string, string>();

        public void Parse(byte[] data)
        {
            signals.Clear();
            using (StringReader rdr = new StringReader(Encoding.UTF8.GetString(data)))
            {
                string line;
                while ((line = rdr.ReadLine()) != null)
                {
                    int split = line.IndexOf('=');
                    // Lines without '=' or starting with it are skipped; "ff=a=b" maps ff to
                    // "a=b", and a repeated serial keeps its last name.
                    if (split > 0)
                    {
                        signals[line.Substring(0, split)] = line.Substring(split + 1);
                    }
                }
            }
            initialized = true;
        }
    }
}
