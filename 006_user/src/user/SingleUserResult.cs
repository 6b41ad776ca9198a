/*
 * Wraps one SingleUser record in a Result and parses it from JSON after the base fields have been
 * read.
 */
using System.Collections.Generic;

namespace user
{
	//
	// [JSON/XML] return format for IS  
	// 
	// 
	// {"err_code":0,"err_msg":"Succeed.","User": {SingleUser}}
	//
	[global::System.Runtime.Serialization.DataContractAttribute(Namespace="")]
	public class SingleUserResult: Result
	{
		private SingleUser _user;

		public SingleUserResult() : base ()
		{
		}

        [global::System.Runtime.Serialization.DataMemberAttribute(Order = 3)]
		public SingleUser User
		{
			get {return _user;}
			set {_user = value;}
		}



        #region Json & XML


        public override void FromJson(Dictionary<string, object> JsonObj)
        {
            base.FromJson(JsonObj);

            string key = "User";
            if (JsonObj.ContainsKey(key))
            {
                // A fresh SingleUser replaces any earlier one whenever the User key exists. If the
                // value is not a dictionary, the as cast passes null to SingleUser.FromJson.
                _user = new SingleUser();
                _user.FromJson(JsonObj["User"] as Dictionary<string, object>);
            }
        }

        #endregion
    }
}
