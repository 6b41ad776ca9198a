/*
 * Holds a list of SingleUser records on top of Result and fills it from JSON or XML; each parser
 * lets the base class read first, then builds a fresh list and hands every entry to SingleUser's
 * matching parser.
 */
using System.Collections.Generic;
using System.Xml;

namespace user
{
	[global::System.Runtime.Serialization.DataContractAttribute(Namespace="")]
	public class EnumUserResult: Result
	{
		private List<SingleUser> _users;

		public EnumUserResult() : base ()
		{
		}

        [global::System.Runtime.Serialization.DataMemberAttribute(Order = 3)]
		public List<SingleUser> UserList
		{
			get {return _users;}
			set {_users = value;}
		}


        #region Json & XML


        public override void FromJson(Dictionary<string, object> JsonObj)
        {
            base.FromJson(JsonObj);

            string key = "UserList";
            if (JsonObj.ContainsKey(key))
            {
                // These casts sit outside any try, so a value that is not a list, or an item that
                // is not a dictionary, throws out of FromJson.
                List<object> List = (List<object>)JsonObj[key];
                UserList = new List<SingleUser>();
                foreach (object item in List)
                {
                    SingleUser User = new SingleUser();
                    User.FromJson((Dictionary<string, object>)item);
                    UserList.Add(User);
                }
            }
        }

        public override void FromXML(System.Xml.XmlNode node)
        {
            base.FromXML(node);
            // The leading // searches the whole document that holds node, not only its subtree,
            // and only the first UserList element found is read.
            string xpath = "//UserList";

            if (node.SelectNodes(xpath).Count > 0)
            {
                UserList = new List<SingleUser>();
                foreach (XmlNode item in node.SelectNodes(xpath).Item(0).ChildNodes)
                {
                    SingleUser User = new SingleUser();
                    User.FromXML(item);
                    UserList.Add(User);
                }
            }
        }

        #endregion
    }
}
