using System.Collections;
using System.Collections.Generic;

namespace ObbeZa
{
    /// <summary>
    /// The items chosen for a transfer, in the order they were added. A path ending with "\" is
    /// a folder.
    /// </summary>
    public class CArchiveList : IEnumerable<string>
    {
        private readonly List<string> m_items = new List<string>();

        public int Count
        {
            get { return m_items.Count; }
        }

        /// <summary>Adds a path once; a repeated path is ignored.</summary>
        public void add(string path)
        {
            if (!string.IsNullOrEmpty(path) && !m_items.Contains(path))
            {
                m_items.Add(path);
            }
        }

        public IEnumerator<string> GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_items.GetEnumerator();
        }
    }
}
