/*
 * Base outcome record carrying a success flag, a reason text and two context strings. It can be
 * serialised with DataContractSerializer or loaded from a parsed JSON dictionary or an XML node.
 * FromJson is virtual; EnumTenantsResult extends it and calls it first.
 */
namespace user
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.Xml;

    [DataContract(Namespace = "")]
    public class Result
    {
        /// <summary>
        /// success starts false; the three strings start as "".
        /// </summary>
        private bool success;
        private string reason = "";
        private string context = "";
        private string context1 = "";

        [DataMember(Order = 0)]
        public bool Success
        {
            get
            {
                return success;
            }
            set
            {
                success = value;
            }
        }

        [DataMember(Order = 1)]
        public string Reason
        {
            get
            {
                return reason;
            }
            set
            {
                reason = value;
            }
        }

        [DataMember(Order = 2)]
        public string Context
        {
            get
            {
                return context;
            }
            set
            {
                context = value;
            }
        }

        /// <summary>
        /// Shares Order 2 with Context. The alphabetical tie-break writes Context before Context1.
        /// </summary>
        [DataMember(Order = 2)]
        public string Context1
        {
            get
            {
                return context1;
            }
            set
            {
                context1 = value;
            }
        }

        public Result()
        {
            Reset();
        }

        public Result(bool _Success)
        {
            Reset();
            Success = _Success;
        }

        /// <summary>
        /// Copies Success, Reason and Context field by field. Context1 keeps its "" initializer.
        /// </summary>
        public Result(Result rin)
        {
            success = rin.Success;
            reason = rin.Reason;
            context = rin.Context;
        }

        public void Reset()
        {
            success = false;
            reason = "";
            context = "";
        }

        /// <summary>
        /// Leaves reason untouched when Prompt is null. Otherwise it sets reason to Prompt and
        /// appends " : " plus the other result's reason when one exists. For example, "Save failed"
        /// with another reason of "timeout" gives "Save failed : timeout"; an empty other reason
        /// gives "Save failed : ".
        /// </summary>
        public void CopyReason(Result AnotherResult, string Prompt)
        {
            if (Prompt == null)
            {
                return;
            }
            reason = Prompt;
            if (AnotherResult == null)
            {
                return;
            }
            if (AnotherResult.reason == null)
            {
                return;
            }
            reason += " : ";
            reason += AnotherResult.reason;
        }

        public virtual void FromJson(Dictionary<string, object> JsonObj)
        {
            // Any one-key dictionary is treated as a wrapper such as {"Result": {...}}. Its single
            // value must itself be a dictionary, or the cast throws InvalidCastException out of
            // this method. A bare {"Success": true} therefore cannot be passed.
            if (JsonObj.Count == 1)
            {
                string rootKey = null;
                foreach (string key in JsonObj.Keys)
                {
                    rootKey = key;
                }
                // This reassigns only the local parameter. A caller such as a derived FromJson
                // still holds the outer dictionary.
                JsonObj = (Dictionary<string, object>)JsonObj[rootKey];
            }

            string P = "Success";
            if (JsonObj.ContainsKey(P))
            {
                try
                {
                    Success = (bool)JsonObj[P];
                }
                catch (System.Exception)
                {
                }
            }

            P = "Reason";
            if (JsonObj.ContainsKey(P))
            {
                try
                {
                    Reason = (string)JsonObj[P];
                }
                catch (System.Exception)
                {
                }
            }

            P = "Context";
            if (JsonObj.ContainsKey(P))
            {
                try
                {
                    Context = (string)JsonObj[P];
                }
                catch (System.Exception)
                {
                }
            }
        }

        public virtual void FromXML(XmlNode node)
        {
            // "//Success" is an absolute XPath. It searches the whole document that node belongs
            // to and takes the first match in document order, not just matches under node.
            string aTag = "//Success";
            if (node.SelectNodes(aTag).Count > 0)
            {
                try
                {
                    // bool.Parse accepts "True" or "false" in any case, with surrounding white
                    // space. Other text throws, is ignored, and leaves Success unchanged.
                    Success = bool.Parse(node.SelectNodes(aTag)[0].InnerText);
                }
                catch (System.Exception)
                {
                }
            }

            aTag = "//Reason";
            if (node.SelectNodes(aTag).Count > 0)
            {
                try
                {
                    Reason = node.SelectNodes(aTag)[0].InnerText;
                }
                catch (System.Exception)
                {
                }
            }

            aTag = "//Context";
            if (node.SelectNodes(aTag).Count > 0)
            {
                try
                {
                    Context = node.SelectNodes(aTag)[0].InnerText;
                }
                catch (System.Exception)
                {
                }
            }
        }
    }
}
