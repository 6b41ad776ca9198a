/*
 * Carries a group's name, id, Users text and Sid as strings. The group can be serialised with
 * DataContractSerializer or loaded from an XML node by FromXML. TallanorGroupWithUser adds a list
 * of SingleUser entries, which FromXML does not fill.
 */
namespace user
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.Xml;

    [DataContract(Namespace = "")]
    public class TallanorGroup
    {
        /// <summary>
        /// _groupName and _groupId start null, while _Users and _Sid start as "".
        /// </summary>
        private string _groupName;
		private string _groupId;
		private string _Users = "";
		private string _Sid = "";

        [DataMember(Order = 0)]
        public string GroupName
        {
            get
            {
                return _groupName;
            }
            set
            {
                _groupName = value;
            }
        }

        [DataMember(Order = 1)]
        public string GroupId
        {
            get
            {
                return _groupId;
            }
            set
            {
                _groupId = value;
            }
        }

        [DataMember(Order = 2)]
        public string Users
        {
            get
            {
                return _Users;
            }
            set
            {
                _Users = value;
            }
        }

        [DataMember(Order = 3)]
        public string Sid
        {
            get
            {
                return _Sid;
            }
            set
            {
                _Sid = value;
            }
        }

        /// <summary>
        /// Reads group fields from XML. Each ".//Tag" searches only beneath the given node, so with
        /// several groups in one document each call takes its own group's values. Missing tags
        /// keep the current value.
        /// </summary>
        public void FromXML(XmlNode node)
        {
            string aTag = String.Empty;

            aTag = ".//GroupName";
            if (node.SelectNodes(aTag).Count > 0)
            {
                try
                {
                    // Takes the first match in document order. InnerText joins the text of all
                    // descendants of that element, so nested markup is flattened into one string.
                    GroupName = node.SelectNodes(aTag)[0].InnerText;
                }
                catch (System.Exception)
                {
                }
            }

            aTag = ".//GroupId";
            if (node.SelectNodes(aTag).Count > 0)
            {
                try
                {
                    GroupId = node.SelectNodes(aTag)[0].InnerText;
                }
                catch (System.Exception)
                {
                }
            }

            aTag = ".//Users";
            if (node.SelectNodes(aTag).Count > 0)
            {
                try
                {
                    Users = node.SelectNodes(aTag)[0].InnerText;
                }
                catch (System.Exception)
                {
                }
            }

            aTag = ".//Sid";
            if (node.SelectNodes(aTag).Count > 0)
            {
                try
                {
                    Sid = node.SelectNodes(aTag)[0].InnerText;
                }
                catch (System.Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// Adds a user list to the group fields. No [DataMember] is declared here.
    /// </summary>
    public class TallanorGroupWithUser : TallanorGroup
    {
        /// <summary>
        /// Starts as an empty list, not null. The inherited FromXML leaves it untouched, so callers
        /// must add entries themselves.
        /// </summary>
        public List<SingleUser> m_Users = new List<SingleUser>();
    }
}
