/*
 * Result whose payload is a list of GladTeam records, read from a parsed JSON dictionary.
 */
namespace user
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "")]
    public class EnumTenantsResult : Result
    {
        private List<GladTeam> m_Tenants;
        [DataMember(Order=0)]
        public List<GladTeam> Tenants
        {
            get { return m_Tenants; }
            set { m_Tenants = value; }
        }


        /// <summary>
        /// base.FromJson unwraps a one-key wrapper only for its own reads; Tenants is still looked
        /// up in the dictionary as passed. The array must be a List&lt;object&gt; of
        /// Dictionary&lt;string, object&gt;. Other shapes throw InvalidCastException, which is not
        /// caught here.
        /// </summary>
        public override void FromJson(Dictionary<string, object> JsonObj)
        {
            base.FromJson(JsonObj);
            object obj;
            string Prop = "Tenants";
            if (JsonObj.ContainsKey(Prop))
            {
                obj = JsonObj[Prop];
                List<object> list = (List<object>)obj;
                Tenants = new List<GladTeam>();

                GladTeam team;
                foreach (object aobj in list)
                {
                    team = new GladTeam();
                    team.FromJson((Dictionary<string, object>)aobj);
                    Tenants.Add(team);
                }
            }
        }
    }
}
