/*
 * Replaces the license text shown by an MSI installer's LicenseText control with the contents of a
 * .txt or .rtf file, editing the .msi database in place. Main validates the two arguments,
 * requires the user to type "yes" to a reseller agreement, then opens the database in transact
 * mode. UpdateEula reads the text file and hands a fixed table, column and key to Transform, which
 * builds an MSI SQL query and rewrites the matching rows. Nothing is written to disk until Main
 * calls Commit after Transform returns. The lookup helpers resolve one value from a table,
 * retrying numbered '~' variants of the key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using Microsoft.Win32;
using WindowsInstaller;

namespace MsiTransform
{
    class Program
    {
        static bool ChangesMade = false;

        static Hashtable ProductCodes = new Hashtable();
        static Hashtable UpgradeCodes = new Hashtable();

        static void Main(string[] args)
        {
            // Only the first two arguments are examined, and the file role is chosen by extension
            // after lowercasing, so argument order does not matter; if both have the same kind of
            // extension, the second wins and the other stays null, giving exit code 2.
            string MsiFile = null;
            string InputFile = null;
            if (args.Length < 2)
            {
                Console.WriteLine(@"
                // there will be three parameters, one msi
                // one txt/rtf
           
                // the first msi parameter is the msi input database
                // the first xml parameter is the xml containing the transform info
                // the modification is instant, directly on the file");
                Environment.Exit(1);
            }

            for (int i = 0; i < 2; i++)
            {
                string line = args[i].ToLower();
                if (line.EndsWith(".msi"))
                {
                    MsiFile = line;
                }
                if (line.EndsWith(".txt") || line.EndsWith(".rtf"))
                {
                    InputFile = line;
                }
            }

            if (MsiFile == null || InputFile == null)
            {
                Console.WriteLine("msifile is null or eula file is null");
                Environment.Exit(2);
            }

            FileInfo MsiFileInfo = new FileInfo(MsiFile);
            if (!MsiFileInfo.Exists)
            {
                Console.WriteLine("msifile not exist");
                Environment.Exit(3);
            }

            FileInfo EulaFileInfo = new FileInfo(InputFile);
            if (!EulaFileInfo.Exists)
            {
                Console.WriteLine("eula file not exist");
                Environment.Exit(4);
            }
            
            
            Console.WriteLine(@"
By Agreeing to resell the Tallanor Products, You agree to indemnify, defend and hold Tallanor and its officers, directors, employees, agents, licensors, and suppliers harmless from and against all claims, liabilities, losses, expenses, damages, and costs, including but not limited to reasonable attorneys' fees, resulting from any violation or breach of the Terms of the End Users License Agreement between you and your customer by You or your customer. 
Nothing in this paragraph negates any clause or provision of any Agreement between Tallanor and You.


Agree? (yes/no)");
            // ReadLine returns null at end of input, which counts as a refusal; any answer other
            // than "yes" in any case returns before the database is opened.
            string EulaAnswer = Console.ReadLine();
            bool EulaAgree = false;
            if (EulaAnswer != null && EulaAnswer.ToLower() == "yes") EulaAgree = true;
            if (!EulaAgree) return;

            Type InstallerType = typeof(WindowsInstaller.Installer);
            object Installer = Activator.CreateInstance(InstallerType);
            WindowsInstaller.Installer msiinstaller = (WindowsInstaller.Installer)Installer;


            
            // Transact mode keeps edits pending until Commit, so an exit or exception before
            // db.Commit leaves the .msi file unchanged.
            Database db = msiinstaller.OpenDatabase(MsiFileInfo.FullName,
                                     MsiOpenDatabaseMode.msiOpenDatabaseModeTransact);

            UpdateEula(db, InputFile);
            db.Commit();
        }

        /// <summary>
        /// Targets the row of the Control table whose Control column is LicenseText and overwrites
        /// its Text column with the whole file content as a plain string, using an exact match.
        /// </summary>
        static void UpdateEula(Database db, string EulaFile)
        {
            string Table = null;
            Table = "Control";

            string LookupColumn = null;
            LookupColumn = "Control";

            string LookupValue = null;
            LookupValue = "LicenseText";

            string ModifyColumn = null;
            ModifyColumn = "Text";


            string ModifyValue = null;


            FileInfo EulaFileInfo = new FileInfo(EulaFile);
            ModifyValue = EulaFileInfo.FullName;

            bool FileStream = false;
            bool exact = true;


            // The file is decoded as Windows code page 1252, so bytes outside that code page's
            // mapping will not come through as written.
            Encoding enc = Encoding.GetEncoding(1252);
            using (StreamReader sr = new StreamReader(ModifyValue, enc))
            {
                ModifyValue = sr.ReadToEnd();
            }


            FileStream = false;

            Transform(db, Table, LookupColumn, LookupValue, ModifyColumn, ModifyValue, FileStream, exact);

        }



        /// <summary>
        /// Finds rows of Table where LookupColumn matches LookupValue and sets ModifyColumn on
        /// each, either as a string or, when FileStream is true, as a stream loaded from the file
        /// path in ModifyValue.
        /// </summary>
        static void Transform(Database db, string Table, string LookupColumn, string LookupValue, string ModifyColumn, string ModifyValue, bool FileStream, bool exact)
        {
            // A key of the form foreignkey<sep>table<sep>lookupColumn<sep>valueColumn<sep>value is
            // first resolved through another table; the character at index 10 is the separator, so
            // "foreignkey/Property/Property/Value/ProductName" looks up Value where Property =
            // 'ProductName' and uses that result as the key.
            if (LookupValue.StartsWith("foreignkey.")
                || LookupValue.StartsWith("foreignkey/"))
            {
                char[] sep = new char[1];
                sep[0] = LookupValue.ToCharArray()[10];
                string[] seps = LookupValue.Split(sep);
                if (seps.Length < 5)
                {
                    Console.WriteLine("foreignkey format not right");
                    Environment.Exit(21);
                }

                string table = seps[1];
                string lookupColumn = seps[2];
                string valueColumn = seps[3];
                string lookupValue = seps[4];

                LookupValue = GetTableValueAsString(db, lookupColumn, valueColumn, table, lookupValue);
                if (string.IsNullOrEmpty(LookupValue))
                {
                    Console.WriteLine("foreignkey value is not good");
                    Environment.Exit(22);
                }
                
            }

            int ok = 0;
            int iter = 0;
            do
            {
                string query = null;
                if (exact) query = "SELECT `" + LookupColumn + "`" + ",`" + ModifyColumn + "` FROM `" + Table + "`" + " where " + "`" + Table + "`.`" + LookupColumn + "` = '" + LookupValue + "'";
                else query = "SELECT `" + LookupColumn + "`" + ",`" + ModifyColumn + "` FROM `" + Table + "`" + " where " + "`" + Table + "`.`" + LookupColumn + "` like '%" + LookupValue + "%'";

                // An empty key or "*" drops the WHERE clause, so every row of the table is
                // updated.
                if (string.IsNullOrEmpty(LookupValue) || (LookupValue == "*")) query = "SELECT `" + LookupColumn + "`" + ",`" + ModifyColumn + "` FROM `" + Table + "`";

                Console.WriteLine(query);

                WindowsInstaller.View dataview = db.OpenView(query);
                dataview.Execute(null);

                Record RecordData = null;
                ok = 0;
                while ((RecordData = dataview.Fetch()) != null)
                {
                    ok = 1;
                    if (FileStream)
                    {
                        // Field 2 is ModifyColumn because the SELECT lists LookupColumn first and
                        // ModifyColumn second.
                        RecordData.SetStream(2, ModifyValue);
                        ChangesMade = true;
                    }
                    else
                    {
                        RecordData.set_StringData(2,(ModifyValue));
                        ChangesMade = true;
                    }

                    dataview.Modify(MsiViewModify.msiViewModifyUpdate, RecordData);
                }
                dataview.Close();

                // When nothing matched and the key contains '~', the '~' and the character after
                // it are replaced by "~1", "~2" and so on; for example "ABC~5" is retried as
                // "ABC~1" through "ABC~9". A key without '~' sets iter to 100, which ends the loop
                // after one attempt.
                if (ok == 0)
                {
                    if (LookupValue.Contains("~"))
                    {
                        iter = iter + 1;
                        int x = LookupValue.IndexOf('~');
                        string replace = LookupValue.Substring(x, 2);
                        LookupValue = LookupValue.Replace(replace, "~" + iter);
                    }
                    else
                    {
                        iter = 100;
                    }
                }

            }
            while (ok == 0 && iter < 10);


        }

        static string GetProductVersion(Database db)
        {
            string LookupColumn = "Property";
            string ValueColumn = "Value";
            string Table = "Property";
            string LookupValue = "ProductVersion";
            return GetTableValueAsString(db, LookupColumn, ValueColumn, Table, LookupValue);
        }



        /// <summary>
        /// Returns the value for LookupValue, or if none is found and the key has a '~', the first
        /// hit among "~1" to "~8" variants of the '~' and its following character; null if every
        /// attempt fails.
        /// </summary>
        static string GetTableValueAsString(Database db, string LookupColumn, string ValueColumn, string Table, string LookupValue)
        {
            string result = GetTableValueAsString_1(db, LookupColumn, ValueColumn, Table, LookupValue);
            
            //try find repeated version
            int x = LookupValue.IndexOf('~');
            if (result == null && x >= 0)
            {
                string replace = LookupValue.Substring(x, 2);
                for (int i = 1; i < 9; i++)
                {
                    string secondLookupValue = LookupValue.Replace(replace, "~" + i);
                    result = GetTableValueAsString_1(db, LookupColumn, ValueColumn, Table, secondLookupValue);
                    if (result != null) break;
                }
            }

            return result;
        }
        /// <summary>
        /// Counts how often each ValueColumn value occurs among matching rows and returns the most
        /// frequent one; a tie keeps the value that reached that count first, so values A, B, B
        /// return B, and A, B return A. No matching rows gives null.
        /// </summary>
        static string GetTableValueAsString_1(Database db, string LookupColumn, string ValueColumn, string Table, string LookupValue) 
        {
            string returnValue = null;
            string val = null;
            string query = "SELECT `" + LookupColumn + "`" + ",`" + ValueColumn + "` FROM `" + Table + "`" + " where " + "`" + Table + "`.`" + LookupColumn + "` = '" + LookupValue + "'";
            Dictionary<string, int> dic = new Dictionary<string, int>();

            int maxCount = 0;

            Console.WriteLine(query);
            View dataview = db.OpenView(query);
            dataview.Execute(null);
            Record RecordData = null;
            while ((RecordData = dataview.Fetch()) != null)
            {
                val = RecordData.get_StringData(2);
                if (!dic.ContainsKey(val)) dic[val] = 0;
                dic[val] = dic[val] + 1;

                if (dic[val] > maxCount)
                {
                    maxCount = dic[val];
                    returnValue = val;
                }
                
            }
            dataview.Close();
            return returnValue;

        }
    }
}
