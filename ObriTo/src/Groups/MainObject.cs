/*
 * Maps the replies of the add and delete group calls onto nested classes whose property names
 * match the JSON keys, so a deserializer can fill them by name.
 */
namespace ObriTo
{
    /// <summary>
    /// Reply of the group web APIs (add and delete group):
    /// {"status":"OK","code":200,"message":{"group_info":{"team_id":..,"team_name":..,"team_user":..,"team_computer":..}}}.
    /// </summary>
    public class MainObject
    {
        public string status { get; set; }

        public int code { get; set; }

        public GroupMessage message { get; set; }

        public class GroupMessage
        {
            public GroupInfo group_info { get; set; }
        }

        /// <summary>
        /// Same keys as GroupNameID, without team_oldComputer.
        /// </summary>
        public class GroupInfo
        {
            public string team_id { get; set; }

            public string team_name { get; set; }

            public string team_user { get; set; }

            public string team_computer { get; set; }
        }
    }
}
