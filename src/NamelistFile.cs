/*
 * Collects the entries for one output .nl file, keyed by relocated address so that each address
 * yields one entry.
 */
using System.Collections.Generic;

namespace nlgen
{
    public class NamelistFile
    {
        private Dictionary<int, NamelistEntry> m_namelistEntries;

        public Dictionary<int, NamelistEntry> NamelistEntries
        {
            get { return m_namelistEntries; }
            set { m_namelistEntries = value; }
        }

        public NamelistFile()
        {
            m_namelistEntries = new Dictionary<int, NamelistEntry>();
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the address is already present.
        /// </summary>
        public void addNamelistEntry(int address, NamelistEntry namelistEntry)
        {
            m_namelistEntries.Add(address, namelistEntry);
        }
    }
}
