namespace ObriTo
{
    /// <summary>A group of the account: its id, name, members and computers, as the server sends them.</summary>
    public class GroupNameID
    {
        public string team_id { get; set; }
        public string team_name { get; set; }
        public string team_user { get; set; }
        public string team_computer { get; set; }
        public string team_oldComputer { get; set; }
    }
}
