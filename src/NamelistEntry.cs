/*
 * Holds the data for one output line: a relocated address, a name built up from labels, and every
 * comment found at that address.
 */
using System;
using System.Collections.Generic;

namespace nlgen
{
    public class NamelistEntry
    {
        private int m_address;

        public int Address
        {
            get { return m_address; }
            set { m_address = value; }
        }

        private String m_name;

        public String Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        private List<String> m_comments;

        public List<String> Comments
        {
            get { return m_comments; }
            set { m_comments = value; }
        }

        /// <summary>
        /// Comments starts empty, while Name stays null until a label is appended.
        /// </summary>
        public NamelistEntry()
        {
            m_comments = new List<String>();
        }
    }
}
