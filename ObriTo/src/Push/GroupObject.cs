namespace ObriTo
{
    /// <summary>
    /// A group change pushed by the broker ("update_group_details"): the operation ("ADD",
    /// "RENAME" or "DELETE") and the group's id, name, members and, for a rename, its old name.
    /// </summary>
    public class GroupObject
    {
        public string op { get; set; }
        public string team_id { get; set; }
        public string team_name { get; set; }
        public string team_user { get; set; }
        public string team_computer { get; set; }
        public string team_oldname { get; set; }
    }
}
