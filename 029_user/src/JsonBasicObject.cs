/*
 * Gives derived classes JSON serialization, a reflective text dump, and population from an already
 * parsed JSON dictionary. ToJsonString passes the whole object to Newtonsoft.Json. ToString walks
 * the public properties and lists array elements by index. FromJson matches each public property
 * to a key, honouring JsonProperty names, and converts the value by the property's type. It
 * recurses into nested JsonBasicObject values and arrays of them. A property whose conversion
 * throws is skipped, and the rest still load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using Newtonsoft.Json;
using System.Linq;

namespace user
{
    [Serializable]
    public class JsonBasicObject
    {
        public JsonBasicObject()
        {
        }

        public virtual string ToJsonString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Writes the runtime type name, then one "Name : value" line per public property. Array
        /// properties get no name line, only their elements as indented "index : value" lines, so a
        /// two-element array gives lines starting "    0 : " and "    1 : ". A property whose value
        /// or ToString call throws, such as a null non-array value, is left out.
        /// </summary>
        public override string ToString()
        {
            StringBuilder SB = new StringBuilder();
            SB.AppendLine(this.GetType().ToString());
            PropertyInfo[] props = this.GetType().GetProperties();

            foreach (PropertyInfo k in props)
            {
                try
                {
                    if(k.PropertyType.IsArray)
                    {
                        System.Collections.IEnumerable list = k.GetValue(this, null) as System.Collections.IEnumerable;

                        if(list != null)
                        {
                            int i = 0;
                            foreach (object obj in list)
                            {
                                SB.AppendLine("    " + i + " : " + obj.ToString());
                                i++;
                            }
                        }
                    }
                    else
                        SB.AppendLine(k.Name + " : " + k.GetValue(this, null).ToString());
                }
                catch (Exception e)
                { }
            }
            return SB.ToString();
        }

        /// <summary>
        /// JsonObj is expected to hold nested objects as Dictionary&lt;string, object&gt; and
        /// arrays as List&lt;object&gt;. Keys that are missing or map to null leave the property
        /// unchanged, and a null JsonObj changes nothing.
        /// </summary>
        public virtual void FromJson(Dictionary<string, object> JsonObj)
        {
            if (JsonObj == null)
                return;

            PropertyInfo[] props = this.GetType().GetProperties();
            foreach (PropertyInfo k in props)
            {
                try
                {
                
                    {
                        string keyname = k.Name;
                        string jsonname = keyname; 

                        object[] customAttributes = k.GetCustomAttributes(true);

                        // If more than one attribute is a JsonPropertyAttribute, the last one's
                        // name wins. With none, the C# property name is the key.
                        foreach(object oCustomAttribute in customAttributes)
                        {
                            JsonPropertyAttribute PropName = oCustomAttribute as JsonPropertyAttribute;

                            if(PropName != null)
                            {
                                jsonname = PropName.PropertyName;
                            }
                        }

                        if (JsonObj.ContainsKey(jsonname))
                        {
                            if(JsonObj[jsonname] == null)
                            {
                                continue;
                            }

                            // These sample locals only supply Type values for the comparisons.
                            // Each branch matches the property type exactly, so types such as int?
                            // or double fall through to the nested-object branch at the end.
                            string str = "abc";
                            if (k.PropertyType == str.GetType())
                            {
                                k.SetValue(this, (string)JsonObj[jsonname], null);
                                continue;
                            }

                            bool b = true;
                            if (k.PropertyType == b.GetType())
                            {
                                k.SetValue(this, (bool)JsonObj[jsonname], null);
                                continue;
                            }

                            int i=12;
                            if (k.PropertyType == i.GetType())
                            {
                                // The value must be a boxed long, as JSON integers arrive here. It
                                // is unboxed first and then narrowed, so 5L becomes 5, while a
                                // boxed int or double throws and the property is skipped.
                                k.SetValue(this, (int)(long)JsonObj[jsonname], null);
                                continue;
                            }

                            long l = 12;
                            if (k.PropertyType == l.GetType())
                            {
                                k.SetValue(this, (long)JsonObj[jsonname], null);
                                continue;
                            }

                            Guid g = Guid.Empty;
                            if (k.PropertyType == g.GetType())
                            {
                                // The Guid arrives as its string form. A malformed string throws
                                // in the constructor, and the property is skipped.
                                Guid x = new Guid((string)JsonObj[jsonname]);
                                k.SetValue(this, x, null);
                                continue;
                            }

                            DateTime d = System.DateTime.Now;
                            if(k.PropertyType == d.GetType())
                            {
                                string DateStr = (string)JsonObj[jsonname];
                                // Ret is not checked. On a failed parse TryParse sets d to
                                // DateTime.MinValue, and that value is stored.
                                bool Ret = DateTime.TryParse(DateStr, out d);
                                k.SetValue(this, d, null);
                                continue;
                            }

                            if (k.PropertyType.IsArray)
                            {
                                List<object> L = (List<object>)JsonObj[jsonname];
                                Type T = k.PropertyType.GetElementType();
                                // The array is sized from the list count before any element is
                                // converted. Elements are written at i1, which advances only for
                                // element types deriving from JsonBasicObject, so other element
                                // types leave their slots at default values. Each element type
                                // needs a parameterless constructor.
                                Array MyArray = Array.CreateInstance( T, L.Count);
                                int i1 = 0;

                                foreach (object obj in L)
                                {
                                    object oObj = Activator.CreateInstance(T);
                                    JsonBasicObject z = oObj as JsonBasicObject;
                                    if (z != null)
                                    {
                                        z.FromJson((Dictionary<string, object>)obj);
                                        MyArray.SetValue(z,i1);
                                        i1++;
                                    }
                                }

                                k.SetValue(this, MyArray, null);

                                continue;
                            }

                            // Remaining types are built with their parameterless constructor. They
                            // are filled recursively and assigned only if they derive from
                            // JsonBasicObject; otherwise the property is not set.
                            object o = Activator.CreateInstance(k.PropertyType);
                            JsonBasicObject j = o as JsonBasicObject;
                            if (j != null)
                            {
                                j.FromJson((Dictionary<string, object>)JsonObj[jsonname]);
                                k.SetValue(this, o, null);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    
                }
            }

        }
    }

    
}
