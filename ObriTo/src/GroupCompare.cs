using System;
using System.Collections.Generic;

namespace ObriTo
{
    /// <summary>
    /// Treats two group rows as the same group when they carry the same group number and name
    /// (name compared without regard to case), so a group found both by its name and by its
    /// computers appears once in the search results.
    /// </summary>
    public class GroupCompare : IEqualityComparer<GroupListDataModel>
    {
        public bool Equals(GroupListDataModel x, GroupListDataModel y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }
            if (x == null || y == null)
            {
                return false;
            }
            return x.Groupinfonumber == y.Groupinfonumber
                && string.Equals(x.group_name ?? string.Empty, y.group_name ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(GroupListDataModel obj)
        {
            if (obj == null)
            {
                return 0;
            }
            return obj.Groupinfonumber.GetHashCode() ^ StringComparer.OrdinalIgnoreCase.GetHashCode(obj.group_name ?? string.Empty);
        }
    }
}
