/*
 * Result types for share listings. PeerShareResult, ShareResult, PeerReceivedResult, PeerACLResult
 * and ACLResult each add a list to the base Result, and PeerACLResult also holds one PeerShare.
 * Only ShareResult and ACLResult override FromJson; both call the base first and then rebuild
 * their list item by item through each element's own FromJson.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace user
{
    [DataContractAttribute(Namespace = "")]
    public class PeerShareResult : Result
    {
        List<PeerShare> _meta = null;
        [DataMemberAttribute(Order = 3)]
        public List<PeerShare> ShareList
        {
            get
            {
                return _meta;
            }
            set
            {
                _meta = value;
            }
        }
    }

    [DataContractAttribute(Namespace = "")]
    public class ShareResult : Result
    {
        List<Share> _meta = null;
        [DataMemberAttribute(Order = 3)]
        public List<Share> ShareList
        {
            get
            {
                return _meta;
            }
            set
            {
                _meta = value;
            }
        }

        public override void FromJson(Dictionary<string, object> JsonObj)
        {
            // Any object with exactly one key is treated as a wrapper and replaced by that key's
            // value. For example, {"R": {"ShareList": [...]}} is read as {"ShareList": [...]}. The
            // cast is outside any try, so a single key that holds something other than an object
            // throws to the caller.
            if (JsonObj.Count == 1)
            {
                string onlyKey = null;
                // The loop only picks up the single key, because a Dictionary has no indexer by
                // position.
                foreach (string key in JsonObj.Keys)
                {
                    onlyKey = key;
                }

                JsonObj = (Dictionary<string, object>)JsonObj[onlyKey];
            }

            base.FromJson(JsonObj);

            string Keyname = "ShareList";
            if (JsonObj.ContainsKey(Keyname))
            {
                // These casts and the ones in the loop are outside any try, so a ShareList that is
                // not an array, or an entry that is not an object, throws to the caller. An empty
                // array gives an empty list and not null.
                List<Object> marray = (List<Object>)JsonObj[Keyname];
                _meta = new List<Share>();
                foreach (Object item in marray)
                {
                    Share a = new Share();
                    a.FromJson((Dictionary<string, object>)item);
                    _meta.Add(a);
                }
            }
        }
    }

    [DataContractAttribute(Namespace = "")]
    public class PeerReceivedResult : Result
    {
        List<PeerShareReceived> _meta = null;
        [DataMemberAttribute(Order = 3)]
        public List<PeerShareReceived> ACLList
        {
            get
            {
                return _meta;
            }
            set
            {
                _meta = value;
            }
        }
    }

    [DataContractAttribute(Namespace = "")]
    public class PeerACLResult : Result
    {
        PeerShare _ShareObject = null;
        /// <summary>
        /// ShareObject and ACLList both declare Order 2, so the data contract serializer writes
        /// ACLList first because it comes first alphabetically.
        /// </summary>
        [DataMemberAttribute(Order = 2)]
        public PeerShare ShareObject
        {
            get
            {
                return _ShareObject;
            }
            set
            {
                _ShareObject = value;
            }
        }

        List<PeerShareACL> _meta = null;
        [DataMemberAttribute(Order = 2)]
        public List<PeerShareACL> ACLList
        {
            get
            {
                return _meta;
            }
            set
            {
                _meta = value;
            }
        }
    }

    [DataContractAttribute(Namespace = "")]
    public class ACLResult : Result
    {
        List<ShareACL> _meta = null;
        [DataMemberAttribute(Order = 3)]
        public List<ShareACL> ACLList
        {
            get
            {
                return _meta;
            }
            set
            {
                _meta = value;
            }
        }

        public override void FromJson(Dictionary<string, object> JsonObj)
        {
            base.FromJson(JsonObj);

            // Unlike ShareResult, this method does no single-key unwrapping, so ACLList must
            // already be at the top level of the dictionary.
            string Keyname = "ACLList";
            if (JsonObj.ContainsKey(Keyname))
            {
                List<Object> marray = (List<Object>)JsonObj[Keyname];
                _meta = new List<ShareACL>();
                foreach (Object item in marray)
                {
                    ShareACL a = new ShareACL();
                    a.FromJson((Dictionary<string, object>)item);
                    _meta.Add(a);
                }
            }
        }
    }
}
