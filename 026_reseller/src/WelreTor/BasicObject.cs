/*
 * Gives data-model classes a shared way to produce JSON text, a readable property dump, and to be
 * filled back from a parsed JSON dictionary. ToJsonString hands the whole object to Newtonsoft,
 * while ToString and FromJson walk the runtime type's public properties by reflection. FromJson
 * matches each property to a dictionary key and converts the boxed value by the property's type.
 * It recurses into nested BasicObject properties and arrays of them, so a whole object graph is
 * rebuilt from nested dictionaries and lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace WelreTor
{
    /// <summary>
    /// Subclasses need a public parameterless constructor, because FromJson creates nested members
    /// and array elements with Activator.CreateInstance.
    /// </summary>
    public  class BasicObject
    {
        public BasicObject()
        {

        }
         
        /// <summary>
        /// Newtonsoft writes the runtime type's public properties and public fields, so fields that
        /// ToString and FromJson skip still appear here.
        /// </summary>
        public virtual string ToJsonString()
        {
            string return_str = JsonConvert.SerializeObject(this);

            return return_str;
        }

        /// <summary>
        /// The first line is the full type name, then one "name : value" line per non-array
        /// property; array properties print only their elements, indented and numbered from 0, with
        /// no line for the property's name.
        /// </summary>
        public override string ToString()
        {
            StringBuilder SSM = new StringBuilder();

            SSM.AppendLine(GetType().ToString());

            System.Reflection.PropertyInfo[] ss = GetType().GetProperties();

            foreach (System.Reflection.PropertyInfo i in ss)
            {
                // A null property value or null element throws inside the try, and the catch drops
                // the rest of that property before moving to the next one.
                try
                {
                    if (i.PropertyType.IsArray == true)
                    {
                        System.Collections.IEnumerable ListObj = i.GetValue(this, null) as System.Collections.IEnumerable;

                        if (ListObj != null)
                        {

                            int j = 0;
                            foreach (object Itr in ListObj)
                            {
                                SSM.AppendLine("    " + j + " : " + Itr.ToString());
                                j = j + 1;
                            }
                        }
                    }
                    else
                        SSM.AppendLine(i.Name + " : " + i.GetValue(this, null).ToString());
                }
                catch (Exception)
                {
                }
            }

           return  SSM.ToString();
        }

        /// <summary>
        /// Values are expected as parsed JSON: text as string, whole numbers boxed as long, arrays
        /// as List&lt;object&gt; and objects as Dictionary&lt;string, object&gt;.
        /// </summary>
        public virtual void FromJson(Dictionary<string, object> JsonObj)
        {
            if (JsonObj == null)
                return;

            System.Reflection.PropertyInfo[] ss = GetType().GetProperties();

            foreach (System.Reflection.PropertyInfo i in ss)
            {
                // A failed cast or parse for one property is swallowed, so the remaining
                // properties are still read.
                try
                {
                    string PropertyName = i.Name;

                    string JsonPropertyName = PropertyName;

                    // A JsonPropertyAttribute renames the key to look up; if several are found,
                    // the last one wins.
                    var attributes = i.GetCustomAttributes(true);
                    foreach (var attr in attributes)
                    {
                        JsonPropertyAttribute desc_attr = attr as JsonPropertyAttribute;
                        if (desc_attr != null)
                            JsonPropertyName = desc_attr.PropertyName;
                    }

                    // A missing key or a null value leaves the property at its current value.
                    if (JsonObj.ContainsKey(JsonPropertyName) == true)
                    {
                        if (JsonObj[JsonPropertyName] == null)
                            continue;

                        // Each sample local only supplies a runtime type to compare against; the
                        // checks run in order and the first match sets the value and moves on.
                        string _stringtype = "abc";
                        if (i.PropertyType == _stringtype.GetType())
                        {
                            i.SetValue(this, (string)JsonObj[JsonPropertyName], null);
                            continue;
                        }

                        bool _prop_bool = true;
                        if (i.PropertyType == _prop_bool.GetType())
                        {
                            i.SetValue(this, (bool)JsonObj[JsonPropertyName], null);
                            continue;
                        }

                        int _prop_noTypes = 12;
                        if (i.PropertyType == _prop_noTypes.GetType())
                        {
                            // The long is unboxed and then narrowed, e.g. a boxed 42L becomes 42.
                            i.SetValue(this, (int)(long)JsonObj[JsonPropertyName], null);
                            continue;
                        }

                        long _prop_noTypes_long = 12;
                        if (i.PropertyType == _prop_noTypes_long.GetType())
                        {
                            i.SetValue(this, (long)JsonObj[JsonPropertyName], null);
                            continue;
                        }

                        Guid _prop_guid = Guid.Empty;
                        if (i.PropertyType == _prop_guid.GetType())
                        {
                            // A Guid is read from its string form.
                            Guid tG = new Guid((string)JsonObj[JsonPropertyName]);
                            i.SetValue(this, tG , null);
                            continue;
                        }

                        DateTime _prop_datetime = DateTime.Now;
                        if (i.PropertyType == _prop_datetime.GetType())
                        {
                            string tParse = (string)JsonObj[JsonPropertyName];
                            // On a failed parse TryParse sets the variable to DateTime.MinValue,
                            // and that value is stored, e.g. "not a date" gives MinValue.
                            DateTime.TryParse(tParse, out _prop_datetime);
                            i.SetValue(this, _prop_datetime, null);
                            continue;
                        }

                        Double _prop_double = 1;
                        if (i.PropertyType == _prop_double.GetType())
                        {
                            // A whole number boxed as long is widened; any other value must be
                            // boxed as double, or the property is skipped.
                            object _prop_doubleobj = JsonObj[JsonPropertyName];
                            Double _prop_databasev = _prop_doubleobj is long ? (Double)(long)_prop_doubleobj : (Double)_prop_doubleobj;
                            i.SetValue(this, _prop_databasev, null);
                            continue;
                        }

                        if (i.PropertyType.IsArray == true)
                        {
                            // Each list entry must be a Dictionary<string, object>; it is turned
                            // into one element through a recursive FromJson call.
                            List<object> OP = (List<object>)JsonObj[JsonPropertyName];

                            Type ArrayType = i.PropertyType.GetElementType();

                            Array arrayInstance = Array.CreateInstance(ArrayType, OP.Count);

                            int j = 0;
                            foreach (object Itr in OP)
                            {
                                object _instance = Activator.CreateInstance(ArrayType);

                                BasicObject element = _instance as BasicObject;

                                // Elements whose type is not a BasicObject are never filled, so
                                // those slots stay null while the array keeps OP.Count entries.
                                if (element != null)
                                {
                                    element.FromJson((Dictionary<string, object>)Itr);
                                    arrayInstance.SetValue(element, j);
                                    j = j + 1;
                                }
                            }
                            i.SetValue(this, arrayInstance, null);
                            continue;
                        }

                        // General Object & BasicObject
                        object Temp_Object = Activator.CreateInstance(i.PropertyType);
                        // A property type that is not a BasicObject is created but never assigned,
                        // so the property keeps its old value.
                        BasicObject ie = Temp_Object as BasicObject;

                        if (ie != null)
                        {
                            ie.FromJson((Dictionary<string, object>)JsonObj[JsonPropertyName]);
                            i.SetValue(this, Temp_Object, null);
                        }
                    }

                }
                catch (Exception)
                {
                }
            }
        }
    }
}
