/*
 * Adds one TallanorGroup to Result. FromXML fills it from XML after the base Result has read the
 * node.
 */
using System;
using System.Runtime.Serialization;
using System.Xml;

namespace user
{
    [DataContractAttribute(Namespace = "")]
    public class TallanorGroupResult : Result
    {
        TallanorGroup _g = null;
        [DataMemberAttribute(Order = 3)]
        public TallanorGroup Group
        {
            get
            {
                return _g;
            }
            set
            {
                _g = value;
            }
        }

        public override void FromXML(XmlNode node)
        {
            base.FromXML(node);

            string xpath = string.Empty;

            // The // path searches from the root of the document that owns node. The first Group
            // element found is passed to TallanorGroup.FromXML, and Group is set only if that call
            // returns without throwing.
            xpath = "//Group";
            if(node.SelectNodes(xpath).Count > 0)
            {
                try
                {
                    TallanorGroup m = new TallanorGroup();
                    m.FromXML(node.SelectNodes(xpath).Item(0));
                    Group = m;
                }
                catch (Exception) { }
            }
        }
    }
}
