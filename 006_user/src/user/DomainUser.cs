using System.Collections.Generic;
using System.Runtime.Serialization;

namespace user
{
    [DataContractAttribute(Namespace = "")]
    public class DomainUser
    {
        private string _email;
        [DataMemberAttribute(Order = 0)]
        public string Email
        {
            get { return _email; }
            set { _email = value; }
        }

        private List<NamedValue> _attribute;
        [DataMemberAttribute(Order = 1)]
        public List<NamedValue> Attributes
        {
            get { return _attribute; }
            set { _attribute = value; }
        }

        /// <summary>
        /// Attributes stays null until the first AddAttribute call.
        /// </summary>
        public DomainUser()
        {
            _email = "";
            _attribute = null;
        }

        /// <summary>
        /// The null check, the list creation and the add run under the lock, so one list is created
        /// and no entry is lost when several callers add at the same time.
        /// </summary>
        public void AddAttribute(string name, string value)
        {
            NamedValue a = new NamedValue();
            a.Name = name;
            a.Value = value;

            lock(this)
            {
                if (_attribute == null)
                {
                    _attribute = new List<NamedValue>();
                }

                _attribute.Add(a);
            }
        }
    }
}
