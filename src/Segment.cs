/*
 * Describes one -nl switch: the segment name, the namelist key whose output file receives its
 * entries, and the base address added when relocating.
 */
using System;

namespace nlgen
{
    public class Segment
    {
        private String m_namelistKey;

        public String NamelistKey
        {
            get { return m_namelistKey; }
            set { m_namelistKey = value; }
        }

        private int m_baseAddress;

        public int BaseAddress
        {
            get { return m_baseAddress; }
            set { m_baseAddress = value; }
        }

        private String m_name;

        public String Name
        {
            get { return m_name; }
            set { m_name = value; }
        }
    }
}
