/*
 * Holds one .lst file's path together with the per-segment offsets read from the map file, so
 * addresses in that listing can be relocated segment by segment.
 */
using System;
using System.Collections.Generic;

namespace nlgen
{
    public class LstFile
    {
        private Dictionary<String, int> m_segmentOffsets;

        private String m_fileName;

        public String FileName
        {
            get { return m_fileName; }
            set { m_fileName = value; }
        }

        public LstFile()
        {
            m_segmentOffsets = new Dictionary<String, int>();
        }

        public void addSegmentOffset(String segmentName, int offset)
        {
            m_segmentOffsets[segmentName] = offset;
        }

        /// <summary>
        /// Returns 0 for an unknown segment, so callers check containsSegmentOffset first to tell a
        /// missing offset from a real zero.
        /// </summary>
        public int getSegmentOffset(String segmentName)
        {
            if (m_segmentOffsets.ContainsKey(segmentName))
                return m_segmentOffsets[segmentName];
            else
                return 0;
        }

        public bool containsSegmentOffset(String segmentName)
        {
            return m_segmentOffsets.ContainsKey(segmentName);
        }
    }
}
