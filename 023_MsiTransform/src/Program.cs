/*
 * Edits a Windows Installer database in place, driven by an XML file. Main picks the .msi and .xml
 * paths from the first two arguments and opens the database in transact mode. It then passes both
 * to parseXml, which makes one forward pass over the XML: it collects version elements into two
 * hashtables keyed by product version, reads the database's ProductVersion, and sends each
 * transform element to Transform. Transform writes one column of the matching rows through views
 * and sets a shared static flag, so Main commits only when something was written. Single-value
 * lookups go through GetTableValueAsString, which also retries keys that contain '~'.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using WindowsInstaller;

namespace MsiTransform
{
    class Program
    {

        /// <summary>
        /// Only Transform sets this, when it writes a row. Main reads it after parseXml returns, so
        /// it must not be checked before parsing finishes.
        /// </summary>
        static bool ChangesMade = false;

        /// <summary>
        /// Only args[0] and args[1] are examined and any extra arguments are ignored. If both
        /// arguments have the same extension, the second overwrites the first and the other slot
        /// stays null. Exit codes 1 to 3 mean too few arguments, a missing kind of file, or a
        /// missing msi file.
        /// </summary>
        static void Main(string[] args)
        {
            // will accept two inputs, first one is xml(or msi), second one is msi(or xml)        

            string msifile = null, xmlfile = null;


            if (args.Length < 2)
            {
                Console.WriteLine(@"
                // there will be three parameters, one msi
                // one xml
                // one output
                // the first msi parameter is the msi input database
                // the first xml parameter is the xml containing the transform info
                // the modification is instant, directly on the file");

                System.Environment.Exit(1);
                return;
            }

            for (int i = 0; i < 2; i++)
            {
                // Lowercasing lets names such as "A.MSI" be recognized. The lowercased path is
                // also the one opened later.
                string input = args[i].ToLower();

                if (input.EndsWith(".msi"))
                {
                    msifile = input;
                }

                if (input.EndsWith(".xml"))
                {
                    xmlfile = input;
                }
            }

            // For example, "a.msi b.msi" leaves xmlfile null and the program exits with code 2.
            if (msifile == null || xmlfile == null)
            {
                Console.WriteLine("msifile is null or xmlfile is null");
                System.Environment.Exit(2);
                return;
            }

            FileInfo finfo_msi;
            finfo_msi = new FileInfo(msifile);

            if (!finfo_msi.Exists)
            {
                Console.WriteLine("msifile not exist");
                System.Environment.Exit(3);
                return;
            }

            Type installerType = typeof(Installer);
            object installer = Activator.CreateInstance(installerType);
            Installer windowsinstaller = (Installer)installer;

            // In transact mode changes stay pending until Commit. Exiting through any of the Exit
            // calls below, before the Commit in Main, leaves the file unchanged.
            Database database = windowsinstaller.OpenDatabase(finfo_msi.FullName, MsiOpenDatabaseMode.msiOpenDatabaseModeTransact);

            parseXml(xmlfile, database);

            // If no transform matched any row, Commit is skipped and the database file is left as
            // it was.
            if (ChangesMade)
            {
                database.Commit();
            }

        }



        /// <summary>
        /// Both tables map a productversion attribute to a code. Hashtable.Add throws on a
        /// duplicate key, so two version elements with the same productversion end the run with an
        /// exception.
        /// </summary>
        static Hashtable ProductCodes = new Hashtable();
        static Hashtable UpgradeCodes = new Hashtable();


        /// <summary>
        /// Uses one XmlTextReader for two loops. The first loop stops at the transforms element and
        /// the second continues from that point, so version elements placed after transforms are
        /// never collected. Tag names are lowercased first, which makes the matching
        /// case-insensitive.
        /// </summary>
        static void parseXml(string xmlfile, Database db)
        {
          

            FileInfo finfo_xml = new FileInfo(xmlfile);

            // The same path is opened again by the reader below, so it must still exist when
            // reading starts.
            if (!finfo_xml.Exists)
            {
                Console.WriteLine("xml file not exist");
                System.Environment.Exit(4);
            }

            // get ProductCode
            XmlTextReader xmlRead = new XmlTextReader(finfo_xml.FullName);

            while (xmlRead.Read())
            {
                string tag = xmlRead.Name.ToLower();

                // The loop breaks on the first node named transforms, whatever its node type, and
                // leaves the reader positioned there for the second loop.
                if (tag == "transforms")
                {
                    break;
                }
                else if (tag == "version" && xmlRead.NodeType == XmlNodeType.Element)
                {

                    string productversion = xmlRead.GetAttribute("productversion");
                    string productcode = xmlRead.GetAttribute("productcode");
                    string upgradecode = xmlRead.GetAttribute("upgradecode");

                    // All three attributes are required. A missing or empty one ends the process
                    // with code 5, 6 or 7 before anything is stored.
                    if (string.IsNullOrEmpty(productversion))
                    {
                        Console.WriteLine("productversion is null");
                        System.Environment.Exit(5);
                        continue;
                    }

                    if (string.IsNullOrEmpty(productcode))
                    {
                        Console.WriteLine("productcode is null");
                        System.Environment.Exit(6);
                        continue;
                    }

                    if (string.IsNullOrEmpty(upgradecode))
                    {
                        Console.WriteLine("upgradecode is null");
                        System.Environment.Exit(7);
                        continue;
                    }

                    ProductCodes.Add(productversion, productcode);
                    UpgradeCodes.Add(productversion, upgradecode);
                    continue;
                }
            }


            // now figure out the product version
            // get product version
            // update if the productversion is not specified in the file

            string productVersion = GetProductVersion(db);

            // A database whose Property table has no ProductVersion row ends the run with code 20.
            if (productVersion == null)
            {
                Console.WriteLine("product version is null");
                System.Environment.Exit(20);
            }

            // The Hashtable indexer returns null for an unknown key, so an unlisted version falls
            // through to a fresh uppercase GUID. The chosen code is printed.
            string productCode = ProductCodes[productVersion] as string;

            if (string.IsNullOrEmpty(productCode))
            {
                productCode = Guid.NewGuid().ToString().ToUpper();
                Console.WriteLine("generate a new product code");
            }

            Console.WriteLine("ProductCode = " + productCode);

            // Falls back to a new GUID in the same way as the product code.
            string upgradeCode = UpgradeCodes[productVersion] as string;

            if (string.IsNullOrEmpty(upgradeCode))
            {
                upgradeCode = Guid.NewGuid().ToString().ToUpper();
            }

            Console.WriteLine("UpgradeCode = " + upgradeCode);



            // Each transform element start tag becomes one Transform call, applied in document
            // order. End tags are skipped by the NodeType check.
            while (xmlRead.Read())
            {
                string tag = xmlRead.Name.ToLower();

                if (tag == "transform" && xmlRead.NodeType == XmlNodeType.Element)
                {
                    string table = xmlRead.GetAttribute("table");

                    // table, lookupcol, lookupvalue, modifycol and modifyvalue are all required
                    // and trimmed. An empty one exits with a code from 8 to 12.
                    if (string.IsNullOrEmpty(table))
                    {
                        Console.WriteLine("table is null");
                        System.Environment.Exit(8);
                        continue;
                    }
                    else
                    {
                        table = table.Trim();
                    }

                    string lookupCol = xmlRead.GetAttribute("lookupcol");

                    if (string.IsNullOrEmpty(lookupCol))
                    {
                        Console.WriteLine("lookupcol is null");
                        System.Environment.Exit(9);
                    }
                    else
                    {
                        lookupCol = lookupCol.Trim();
                    }

                    string lookupValue = xmlRead.GetAttribute("lookupvalue");

                    if (string.IsNullOrEmpty(lookupValue))
                    {
                        Console.WriteLine("lookupvalue is null");
                        System.Environment.Exit(10);
                    }
                    else
                    {
                        lookupValue = lookupValue.Trim();
                    }

                    string modifyCol = xmlRead.GetAttribute("modifycol");

                    if (string.IsNullOrEmpty(modifyCol))
                    {
                        Console.WriteLine("modifycol is null");
                        System.Environment.Exit(11);
                    }
                    else
                    {
                        modifyCol = modifyCol.Trim();
                    }

                    string modifyValue = xmlRead.GetAttribute("modifyvalue");

                    if (string.IsNullOrEmpty(modifyValue))
                    {
                        Console.WriteLine("modifyvalue is null");
                        System.Environment.Exit(12);
                    }
                    else
                    {
                        modifyValue = modifyValue.Trim();
                    }

                    // Only "true", ignoring case and surrounding spaces, enables filestream. An
                    // absent attribute or any other text leaves it off.
                    string filestreamStr = xmlRead.GetAttribute("filestream");
                    bool filestream = false;

                    if (filestreamStr != null && filestreamStr.ToLower().Trim() == "true")
                    {
                        filestream = true;
                    }

                    //check anywhere or exact match

                    string exactStr = xmlRead.GetAttribute("exact");
                    // Matching is exact by default. Only the text "false" switches to substring
                    // matching.
                    bool exact = true;

                    if (exactStr != null && exactStr.ToLower().Trim() == "false")
                    {
                        exact = false;
                    }

                    // check if modify value is a eula, if it is, replace the file path with the content.

                    string eulaStr = xmlRead.GetAttribute("eula");
                    bool eula = false;

                    // When eula is "true", modifyValue is taken as a file path and read as code
                    // page 1252 text, and that content replaces it. filestream is then forced off
                    // so the text is stored as string data and not read as a stream. A relative
                    // path resolves against the current directory.
                    if (eulaStr != null && eulaStr.ToLower().Trim() == "true")
                    {
                        eula = true;

                        Encoding encoding = Encoding.GetEncoding(1252);

                        using (StreamReader sr = new StreamReader(modifyValue, encoding))
                        {
                            modifyValue = sr.ReadToEnd();
                        }

                        filestream = false;

                    }

                    Transform(db, table, lookupCol, lookupValue, modifyCol, modifyValue, filestream, exact);
                    continue;
                }
            }

        }


        /// <summary>
        /// First resolves a foreign-key lookup value if there is one. It then repeatedly queries
        /// the table and sets field 2 of each kept row to ModifyValue. When no row matched and the
        /// lookup value contains '~', it varies the character after the '~' and tries again.
        /// </summary>
        static void Transform(Database db, string Table, string LookupColumn, string LookupValue, string ModifyColumn, string ModifyValue, bool FileStream, bool exact)
        {

            // The character at index 10, right after the ten letters of "foreignkey", is the
            // separator used for the whole split. For example,
            // "foreignkey/Component/Component/Main/KeyPath" splits into five parts. That looks up
            // the Component table where Component = "Main", and its most frequent KeyPath value
            // becomes the new LookupValue. Parts after the fifth are ignored.
            if (LookupValue.StartsWith("foreignkey.") || LookupValue.StartsWith("foreignkey/"))
            {
                char[] splitter = new char[1] { '.' };
                splitter[0] = LookupValue.ToCharArray()[10];

                string[] foreignKeyData = LookupValue.Split(splitter);

                if (foreignKeyData.Length < 5)
                {
                    Console.WriteLine("foreignkey format not right");
                    System.Environment.Exit(21);
                }

                string fkTable = foreignKeyData[1];
                string fkLookupCol = foreignKeyData[2];
                string fkLookupValue = foreignKeyData[3];
                string fkModifyCol = foreignKeyData[4];

                // use fkTable , fkLookupCol, fkLookupValue to get fkModifyValue
                LookupValue = GetTableValueAsString(db, fkLookupCol, fkModifyCol, fkTable, fkLookupValue);

                // The referenced row must exist. Otherwise the run exits with code 22.
                if (string.IsNullOrEmpty(LookupValue))
                {
                    Console.WriteLine("foreignkey value is not good");
                    System.Environment.Exit(22);
                }
            }


            // count_row_match doubles as the loop condition. retry caps the '~' variations at nine
            // further attempts.
            int count_row_match = 0;
            int retry = 0;

            do
            {

                string LookupExpr = null;
                Record lookupParam = null;

                // Table and column names are pasted into backticks, while the lookup value is
                // bound to the ? marker through a one-field record.
                if (exact)
                {
                    LookupExpr = "SELECT `" + LookupColumn + "`,`" + ModifyColumn + "` FROM `" + Table + "` where `" + Table + "`.`" + LookupColumn + "` = ?";
                    lookupParam = CreateStringRecord(LookupValue);
                }
                else
                {
                    LookupExpr = "SELECT `" + LookupColumn + "`,`" + ModifyColumn + "` FROM `" + Table + "`";
                    // The query language has no pattern operator, so all rows are fetched and
                    // those whose column holds the value anywhere are kept in the loop below.
                    lookupParam = null;
                }

                // An empty value or "*" drops the where clause so every row of the table is
                // updated; this overrides the exact or anywhere choice above.
                if (string.IsNullOrEmpty(LookupValue) || LookupValue == "*")
                {
                    LookupExpr = "SELECT `" + LookupColumn + "`,`" + ModifyColumn + "` FROM `" + Table + "`";
                    lookupParam = null;
                }

                Console.WriteLine(LookupExpr);

                View dataview = db.OpenView(LookupExpr);
                dataview.Execute(lookupParam);

                Record rec = null;

                count_row_match = 0;

                while ((rec = dataview.Fetch()) != null)
                {
                    // In substring mode a row is skipped unless its lookup column (field 1)
                    // contains LookupValue, and the comparison is case-sensitive. For example,
                    // "Setup" matches "MySetupDir" but not "setup".
                    if (!exact && !string.IsNullOrEmpty(LookupValue) && LookupValue != "*" && !rec.get_StringData(1).Contains(LookupValue))
                    {
                        continue;
                    }

                    // Any row kept counts as a match; the flag only decides whether the '~'
                    // retry runs.
                    count_row_match = 1;

                    // SetStream loads the contents of the file named by ModifyValue into the
                    // stream column. The string branch stores the text itself.
                    if (FileStream)
                    {
                        rec.SetStream(2, ModifyValue);
                        ChangesMade = true;
                    }
                    else
                    {
                        rec.set_StringData(2, ModifyValue);
                        ChangesMade = true;
                    }

                    // Writes the edited fetched record back through the same view. This must
                    // happen before the next Fetch replaces rec.
                    dataview.Modify(MsiViewModify.msiViewModifyUpdate, rec);
                }
                dataview.Close();

                if (count_row_match == 0)
                {
                    // Substring(target, 2) takes the '~' and the character after it. For
                    // "PROGRA~3", retry 1 gives "PROGRA~1" and each later pass turns "~1" into
                    // "~2" and so on, up to "~9". Replace changes every occurrence of that pair.
                    if (LookupValue.Contains("~"))
                    {
                        retry++;

                        int target = LookupValue.IndexOf('~');

                        string targetString = LookupValue.Substring(target, 2);
                        
                        LookupValue = LookupValue.Replace(targetString, "~" + retry);

                    }
                    else
                    {
                        // 100 ends the loop at once, because with no '~' a retry would run the
                        // same query again.
                        retry = 100;
                    }
                }

            } while (count_row_match == 0 && retry < 10);
        }


        /// <summary>
        /// Builds a one-field record that is used as the parameter for the ? marker in lookup
        /// queries.
        /// </summary>
        static Record CreateStringRecord(string value)
        {
            Installer installer = (Installer)Activator.CreateInstance(typeof(Installer));
            Record record = installer.CreateRecord(1);
            record.set_StringData(1, value);
            return record;
        }


        /// <summary>
        /// Reads the Value of the Property row whose Property column is "ProductVersion", with the
        /// same '~' retries as any other lookup.
        /// </summary>
        static string GetProductVersion(Database db)
        {
            string LookupColumn = "Property";
            string ValueColumn = "Value";
            string Table = "Property";
            string LookupValue = "ProductVersion";

            return GetTableValueAsString(db, LookupColumn, ValueColumn, Table, LookupValue);
        }


        /// <summary>
        /// Tries the exact key first. If nothing is found and the key has a '~', it swaps the two
        /// characters starting at the first '~' for "~1" through "~8" and stops at the first hit.
        /// For example, "A~5" tries "A~1" and then "A~2" onward.
        /// </summary>
        static string GetTableValueAsString(Database db, string LookupColumn, string ValueColumn, string Table, string LookupValue)
        {

            string Selected = GetTableValueAsString_1(db, LookupColumn, ValueColumn, Table, LookupValue);
            int target = LookupValue.IndexOf('~');

            if (Selected == null && target >= 0)
            {

                string targetString = LookupValue.Substring(target, 2);

                for (int retry = 1; retry < 9; retry++)
                {
                    string lookupValue = LookupValue.Replace(targetString, "~" + retry);

                    Selected = GetTableValueAsString_1(db, LookupColumn, ValueColumn, Table, lookupValue);

                    if (Selected != null)
                    {
                        break;
                    }
                }
            }

            return Selected;

        }


        /// <summary>
        /// Returns the most frequent value in column 2 among the rows matching LookupValue, or null
        /// when no row matches. Because the comparison is a strict '&gt;', a tie keeps the value
        /// that reached the count first. For example, rows X, Y, Y give X count 1, then Y count 1
        /// (no change), then Y count 2, so Y is selected.
        /// </summary>
        static string GetTableValueAsString_1(Database db, string LookupColumn, string ValueColumn, string Table, string LookupValue)
        {
            string Selected = null;

            string LookupExpr = "SELECT `" + LookupColumn + "`,`" + ValueColumn + "` FROM `" + Table + "` where `" + Table + "`.`" + LookupColumn + "` = ?";

            Dictionary<string, int> res = new Dictionary<string, int>();

            int max = 0;

            Console.WriteLine(LookupExpr);

            View dataview = db.OpenView(LookupExpr);
            dataview.Execute(CreateStringRecord(LookupValue));

            Record rec = null;

            while ((rec = dataview.Fetch()) != null)
            {

                string val = rec.get_StringData(2);

                if (!res.ContainsKey(val))
                {
                    res[val] = 0;
                }

                res[val] += 1;

                if (res[val] > max)
                {
                    max = res[val];
                    Selected = val;
                }
            }
            dataview.Close();

            return Selected;

        }


    }


}
