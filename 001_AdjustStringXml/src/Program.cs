/*
 * Copies the text of string elements from an input XML file into the matching string elements of a
 * second XML file, then can update a manifest file. Main fills the shared NewValue map first, and
 * updateManifest reads it later, so it must run after the input is parsed. Each target file is
 * copied to a temp file, loaded from that copy with XmlResolver set to null, and saved back over
 * its own path, so the copy stays behind as the old version.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;

namespace AdjustStringXml
{
    class Program
    {
        /// <summary>
        /// Keyed by the name attribute; if a name repeats in the input, the last value wins.
        /// </summary>
        static Dictionary<string, string> NewValue = new Dictionary<string, string>();
        static void Main(string[] args)
        { 
            // These defaults are used when arguments are missing; arguments replace them by
            // position: input file, strings file, then manifest file.
            String InputTextFile = @"d:\apktest\inputxml.txt";
            String StringXmlFile = @"d:\apktest\strings.xml";
            String ManifestXmlFile = "";

            if (args.Length > 0)
                InputTextFile = args[0];
            if (args.Length > 1)
                StringXmlFile = args[1];
            if (args.Length > 2)
                ManifestXmlFile = args[2];

            using (StreamReader sreader = new StreamReader(InputTextFile))
            using (XmlReader reader = XmlReader.Create(sreader))
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "string")
                        {
                            String name = reader.GetAttribute("name");
                            // Moves to the element's first child. A value is taken only when that
                            // child is a text node, so an empty element is skipped, and so is one
                            // whose content starts with a comment or a child element.
                            reader.Read();
                            if (reader.NodeType == XmlNodeType.Text)
                            {
                                Console.WriteLine("{0} = {1}", name, reader.Value);
                                NewValue[name] = reader.Value;
                            }
                        }
                    }
                }
            }

            // GetTempFileName creates an empty file, so it is removed before the copy is written
            // to that name.
            String OldFileCopy = Path.GetTempFileName();
            if (System.IO.File.Exists(OldFileCopy))
            {
                System.IO.File.Delete(OldFileCopy);
            }

            System.IO.File.Copy(StringXmlFile, OldFileCopy, true);

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(OldFileCopy);

            // Matches string elements at any depth; elements whose name is not in NewValue keep
            // their current text.
            XmlNodeList nodes = doc.SelectNodes("//string");
            foreach(XmlNode elem in nodes)
            {
                if (elem.Name == "string")
                {
                    string name = elem.Attributes["name"].Value;
                    Console.WriteLine("name={0}, value={1}, text={2}", name, elem.Value, elem.InnerText);
                    if (NewValue.ContainsKey(name))
                    {
                        // Setting InnerText replaces all child nodes with a single text node, so
                        // any markup inside the element is dropped.
                        elem.InnerText = NewValue[name];
                    }
                }
            }

            // Overwrites the original file, while the temp copy keeps the old content.
            doc.Save(StringXmlFile);

            Console.WriteLine("old file saved to {0}", OldFileCopy);

            // With fewer than three arguments the manifest path is empty, so the manifest is not
            // updated.
            if (!String.IsNullOrEmpty(ManifestXmlFile))
                updateManifest(ManifestXmlFile);
        }

        static void updateManifest(String manifestFile)
        {
            String OldFileCopy = Path.GetTempFileName();
            if (System.IO.File.Exists(OldFileCopy))
            {
                System.IO.File.Delete(OldFileCopy);
            }

            System.IO.File.Copy(manifestFile, OldFileCopy, true);

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(OldFileCopy);

            // Only top-level nodes are checked for the manifest element, but CheckNodeRecursive
            // still visits every node below each of them.
            XmlNodeList nodes = doc.ChildNodes;
            foreach (XmlNode elem in nodes)
            {
                if (elem.Name == "manifest")
                {
                    String package = elem.Attributes["package"].Value;
                    Console.WriteLine("old package is {0}", package);
                    // Throws if the manifest element has no package attribute. Without a
                    // "packageid" entry in the input file the package is kept.
                    if (NewValue.ContainsKey("packageid"))
                        elem.Attributes["package"].Value = NewValue["packageid"];                    
                }
                CheckNodeRecursive(elem);
            }
            doc.Save(manifestFile);
        }

        /// <summary>
        /// Walks all descendants depth first and prepends a fixed package prefix to each
        /// android:name value that starts with a dot; for example ".Main" becomes the prefix
        /// followed by ".Main". Text nodes have null Attributes, so they are skipped.
        /// </summary>
        private static void CheckNodeRecursive(XmlNode element)
        {
            XmlNodeList nodes = element.ChildNodes;
            foreach (XmlNode elem in nodes)
            {
                if (elem.Attributes != null)
                {
                    foreach (XmlAttribute at in elem.Attributes)
                    {
                        if (at.Name == "android:name" && at.Value.StartsWith("."))
                        {
                            Console.WriteLine("{0}   attributes {1} = {2}", elem.Name, at.Name, at.Value);
                            at.Value = "com.tallanor.cloud" + at.Value;
                        }
                    }
                }
                CheckNodeRecursive(elem);
            }
        }
    }
}
