/*
 * Extends Result with a user's first name, last name and email, serialized as data members 3 to 5.
 * FromJson lets the base class read its own fields first, then copies each of the three strings
 * whose key is present.
 */
using System;
using System.Collections.Generic;

namespace user
{
	[global::System.Runtime.Serialization.DataContractAttribute(Namespace="")]
	public class QueryUserResult: Result
	{
		string _firstname;
		string _lastname;
		string _email;

		public QueryUserResult() : base ()
		{
		}

        [global::System.Runtime.Serialization.DataMemberAttribute(Order = 3)]
		public string FirstName
		{
			get {return _firstname;}
			set {_firstname = value;}
		}

		[global::System.Runtime.Serialization.DataMemberAttribute(Order=4)]
		public string LastName
		{
			get {return _lastname;}
			set {_lastname = value;}
		}
                
		[global::System.Runtime.Serialization.DataMemberAttribute(Order=5)]
		public string Email
		{
			get {return _email;}
			set {_email = value;}
		}

        #region Json & XML


        public override void FromJson(Dictionary<string, object> JsonObj)
        {
            base.FromJson(JsonObj);
            string key = "FirstName";
            if (JsonObj.ContainsKey(key))
            {
                // A missing key keeps the current value. A non-string value throws inside its try
                // and is skipped, so the remaining keys are still read. No FromXML override is
                // defined in this class, so XML parsing is left to Result.
                try
                {
                    FirstName = (String)JsonObj[key];
                }
                catch (Exception) { }
            }
            key = "LastName";
            if (JsonObj.ContainsKey(key))
            {
                try
                {
                    LastName = (String)JsonObj[key];
                }
                catch (Exception) { }
            }
            key = "Email";
            if (JsonObj.ContainsKey(key))
            {
                try
                {
                    Email = (String)JsonObj[key];
                }
                catch (Exception) { }
            }
        }

        #endregion
    }
}
