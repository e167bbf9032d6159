/*
 * Typed shape for a JSON reply to bind into: the outer text status and numeric code, with the
 * account's subscription type, plan description and trial days nested under message.
 */
namespace ObriTo
{
    /// <summary>
    /// Reply of the fetchuserDetails API: {"status":"OK","code":200,"message":{"subscription_type":..,
    /// "plan_desc":..,"trialDaysLeft":..}}.
    /// </summary>
    public class UserDetailsJson
    {
        public string status { get; set; }
        public int code { get; set; }
        public UserDetailsMessage message { get; set; }

        public class UserDetailsMessage
        {
            public string subscription_type { get; set; }
            public string plan_desc { get; set; }
            public string trialDaysLeft { get; set; }
        }
    }
}
