/*
 * Builds a batch script that repacks the cabinet stored inside a Windows Installer package, so
 * that chosen executables in it can be re-versioned and re-signed. Main copies the given .msi and
 * opens the original database. It reads the Media table for the cabinet name and the File table
 * for the file keys, and each reader stores its results in static fields. ExtractCabinet reads
 * those fields, so it has to run after both readers. The script it writes extracts the cabinet
 * stream, unpacks it into Payload, rebuilds it from CabinetFileList.txt and puts it back into the
 * copy, while the resign steps stay as rem lines for hand editing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using WindowsInstaller;

namespace MsiTransform
{
    class Program
    {
        static bool ChangesMade = false;
        static Hashtable ProductCodes = new Hashtable();
        static Hashtable UpgradeCodes = new Hashtable();
        /// <summary>
        /// Set by GetMediaTableValue and stays empty if the Media table has no rows, in which case
        /// the script names no cabinet.
        /// </summary>
        static string CabinetFileName = "";
        /// <summary>
        /// Holds the File table key, not the display name, of the last row whose FileName contains
        /// CoDesktopClient.exe, and stays empty if no row matches.
        /// </summary>
        static string CoDesktopClientFileName = "";
        static string GTaskMMCFileName = "";

        static void Main(string[] args)
        {
            if (args.Length < 1)
            {                                
                Console.WriteLine(@"
                // there will be one parameter, one msi
                // it will print out the name of the cabinet file from teh Media table,
                // it will print out the name of the CoDekstopClient.exe file
                // it will print out the name of the GTaskMMC.exe");
                Environment.Exit(1);
            }
            // Only the first argument is examined, and it is lowercased first, so "Setup.MSI" is
            // accepted and stored as "setup.msi".
            for (int i = 0; i < 1; i++)
            {
                string arg = args[i].ToLower();
                if (arg.EndsWith(".msi"))
                    msifile = arg;
            }
            if (msifile == null)
            {
                Console.WriteLine("msifile  null");
                Environment.Exit(2);
            }

            FileInfo fi = new FileInfo(msifile);
            if (!fi.Exists)
            {
                Console.WriteLine("msifile not exist");
                Environment.Exit(3);
            }

            // GetFileNameWithoutExtension drops the directory, so the copy lands in the current
            // directory: "C:\pkgs\setup.msi" gives "setup_resigned.msi", and the true flag
            // overwrites a copy left by an earlier run.
            string msiFilePath = Path.GetFileNameWithoutExtension(msifile) + "_resigned.msi";
            File.Copy(msifile, msiFilePath,  true);

            Type installerType = typeof(Installer);
            object installerObj = Activator.CreateInstance(installerType);
            Installer installer = (WindowsInstaller.Installer)installerObj;

            // The original package, not the copy, is opened here and is only queried.
            WindowsInstaller.Database sourceDatabase = (WindowsInstaller.Database)installer.OpenDatabase(fi.FullName, WindowsInstaller.MsiOpenDatabaseMode.msiOpenDatabaseModeTransact);

            // Both readers must run before the script is written, because ExtractCabinet uses the
            // static fields and sbFiles that they fill.
            GetMediaTableValue(sourceDatabase);
            GetFileTableValue(sourceDatabase);
            FileInfo fiGeneratedScriptFile = new FileInfo(GeneratedScriptFile);
            if(fiGeneratedScriptFile.Exists) 
            {
                fiGeneratedScriptFile.Delete();
            }
            using (StreamWriter swGen = new StreamWriter(fiGeneratedScriptFile.FullName))
            {
                ExtractCabinet(msiFilePath, swGen);
            }
        }



        private static void ExtractFilesFromCabinet()
        {


        }
        static StringBuilder sbFiles = new StringBuilder();

        private static void ExtractCabinet(string msiFilePath , StreamWriter swGen)
        {
            // The -x switch of MsiDb extracts the named stream from the package into a file of the
            // same name.
            string strArgument = string.Format("-d \"{0}\" -x {1}", msiFilePath, CabinetFileName);
            {
                // The script first resets the copy from the original package, so a rerun starts
                // again from the unmodified cabinet.
                swGen.WriteLine("copy /y {0} {1}", msifile, msiFilePath);
                swGen.WriteLine(string.Format("del /q {0}", CabinetFileName));
                swGen.WriteLine("MsiDb.Exe {0}", strArgument);
                // Payload is recreated empty on each run, and from inside it the tools are reached
                // through ..\, so cabarc.exe, verpatch.exe and SignTool.exe are expected in the
                // working directory.
                swGen.WriteLine("rmdir /s /q Payload");
                swGen.WriteLine("Mkdir Payload");
                swGen.WriteLine("cd Payload");
                swGen.WriteLine(string.Format("..\\cabarc.exe x ..\\{0} *.*", CabinetFileName));
                swGen.WriteLine("");
                swGen.WriteLine(sbFiles.ToString());
                swGen.WriteLine("");
                swGen.WriteLine(string.Format("rem ********     resign CoDesktopClient.exe - {0}", CoDesktopClientFileName));
                // Cabinet members are named by their File key, which has no extension, so the file
                // is renamed to .exe before patching and renamed back afterwards.
                swGen.WriteLine(string.Format("rem ren {0} {0}.exe", CoDesktopClientFileName));
                swGen.WriteLine(string.Format(@"rem ..\verpatch.exe {0}.exe /s product ""My Product"" /s description ""My Description 2""", CoDesktopClientFileName));
                swGen.WriteLine(string.Format("rem ren {0}.exe {0}", CoDesktopClientFileName));
                swGen.WriteLine(string.Format(@"rem ..\SignTool.exe sign /f MyCert.pfx /p MyPassword {0}", CoDesktopClientFileName));
                swGen.WriteLine(string.Format("rem ********     resign GTaskMMC.exe - {0}", GTaskMMCFileName));
                swGen.WriteLine(string.Format("rem ren {0} {0}.exe", GTaskMMCFileName));
                swGen.WriteLine(string.Format(@"rem ..\verpatch.exe {0}.exe /s product ""My Product"" /s description ""My Description 2""", GTaskMMCFileName));
                swGen.WriteLine(string.Format("rem ren {0}.exe {0}", GTaskMMCFileName));
                swGen.WriteLine(string.Format(@"rem ..\SignTool.exe sign /f MyCert.pfx /p MyPassword {0}", GTaskMMCFileName));

                // The list holds File keys in Sequence order, so the rebuilt cabinet keeps the
                // member order that the File table sequences expect.
                swGen.WriteLine(string.Format(@"copy /y ..\CabinetFileList.txt CabinetFileList.txt"));
                swGen.WriteLine(string.Format(@"..\cabarc.exe n {0} @CabinetFileList.txt", CabinetFileName));
                swGen.WriteLine(string.Format(@"cd .."));
                // The -k switch drops the old cabinet stream from the copy and -a adds the rebuilt
                // one from Payload, and the name must equal the Media table value so that the
                // package finds it.
                swGen.WriteLine(string.Format("MsiDb.Exe -d \"{0}\" -k {1}", msiFilePath, CabinetFileName));
                swGen.WriteLine(string.Format("MsiDb.Exe -d \"{0}\" -a Payload\\{1}", msiFilePath, CabinetFileName));

                swGen.WriteLine(string.Format(@"rem ********     resign msi - {0}", msiFilePath));
                swGen.WriteLine(string.Format(@"rem ..\SignTool.exe sign /f MyCert.pfx /p MyPassword {0}", msiFilePath));
            }
        }

        static string msifile = null;
        /// <summary>
        /// Reads every Media row and removes a leading #, which marks a cabinet stored as a stream
        /// inside the package, so "#Data1.cab" becomes "Data1.cab". With several rows the last one
        /// wins, in both the field and the return value, and with no rows the method returns null.
        /// </summary>
        private static string GetMediaTableValue(WindowsInstaller.Database db)
        {
            string cabinetFileName = null;
            string sqlMedia = @"SELECT Cabinet FROM Media";
            Dictionary<String, int> columnIndexHash = new Dictionary<string, int>();
            int k = 0;
            Console.WriteLine(sqlMedia);
            {
                WindowsInstaller.View MediaView = db.OpenView(sqlMedia);

                MediaView.Execute(null);

                Record record = null;

                while ((record = MediaView.Fetch()) != null)
                {
                    String foundCabinetFileName = record.StringData[1];
                    if (foundCabinetFileName.StartsWith("#"))
                    {
                        foundCabinetFileName = foundCabinetFileName.Substring(1);
                    }
                    CabinetFileName = foundCabinetFileName;
                    Console.WriteLine(foundCabinetFileName);
                    cabinetFileName = foundCabinetFileName;
                }
                MediaView.Close();
            }



            return cabinetFileName;
        }
        static string GeneratedScriptFile = "ResignBinaryFileInMSI.cmd";
        /// <summary>
        /// Walks the File table in Sequence order, writing each File key to CabinetFileList.txt and
        /// adding one rem line per file to sbFiles for the script. Rows whose FileName mentions one
        /// of three executables are printed, and two of those executables also have their keys
        /// saved. The method returns the after-| name of the last such row, or null if none
        /// matched.
        /// </summary>
        private static string GetFileTableValue(WindowsInstaller.Database db)
        {
            string CabinetFileList = "CabinetFileList.txt";

            string coDesktopClientFileName = null;
            string sqlFile = @"SELECT File, FileName, FileSize, Version, Sequence FROM File order by Sequence";
            Dictionary<String, int> columnIndexHash = new Dictionary<string, int>();
            int k = 0;
            FileInfo fiCabinetFileList = new FileInfo(CabinetFileList);
            using (StreamWriter swCabinetFileList = new StreamWriter(fiCabinetFileList.FullName))
            {
                try
                {
                    Console.WriteLine(sqlFile);
                    {
                        WindowsInstaller.View FileView = db.OpenView(sqlFile);

                        FileView.Execute(null);

                        Record record = null;
                        while ((record = FileView.Fetch()) != null)
                        {
                            // StringData is 1-based and follows the column order of the SELECT, so
                            // index 1 is the File key and index 2 is the FileName column, whatever
                            // the variable names suggest.
                            string foundCabinetFileName = record.StringData[2];
                            string fileName = record.StringData[1];
                            swCabinetFileList.WriteLine(fileName);
                            string fileSize = record.StringData[3];
                            string version = record.StringData[4];
                            string sequence = record.StringData[5];
                            string shortName = foundCabinetFileName;
                            // FileName values may take the short|long form, in which case the text
                            // after the | is kept: "CODESK~1.EXE|CoDesktopClient.exe" gives
                            // "CoDesktopClient.exe".
                            if (foundCabinetFileName.Contains("|"))
                            {
                                int indexVert = foundCabinetFileName.IndexOf("|");
                                if (indexVert >= 0)
                                {
                                    shortName = foundCabinetFileName.Substring(indexVert + 1);
                                }

                            }
                            sbFiles.AppendLine(string.Format("rem if you need to copy a different file or work on {0}  - {1} - {2}", fileName, sequence, shortName));



                            // These tests run on the whole FileName value and are case-sensitive,
                            // so a name in a different case is not matched.
                            if (foundCabinetFileName.Contains("CoDesktopClient.exe")
                            || foundCabinetFileName.Contains("GladEdit.exe")
                            || foundCabinetFileName.Contains("GTaskMMC.exe")
                            )
                            {

                                if (foundCabinetFileName.Contains("CoDesktopClient.exe"))
                                {
                                    CoDesktopClientFileName = fileName;
                                }
                                if (foundCabinetFileName.Contains("GTaskMMC.exe"))
                                {
                                    GTaskMMCFileName = fileName;
                                }

                                if (foundCabinetFileName.Contains("|"))
                                {
                                    int indexVert = foundCabinetFileName.IndexOf("|");
                                    if (indexVert >= 0)
                                    {
                                        foundCabinetFileName = foundCabinetFileName.Substring(indexVert + 1);
                                    }

                                }

                                Console.WriteLine("{0} \t{1} \t{2} \t{3}", foundCabinetFileName, fileName, fileSize, version);
                                // Each match overwrites this value, so the last matching row in
                                // Sequence order is the one returned.
                                coDesktopClientFileName = foundCabinetFileName;
                            }
                        }
                        FileView.Close();
                    }
                }
                finally
                {
                    if (swCabinetFileList != null)
                        swCabinetFileList.Dispose();
                }
            }
            return coDesktopClientFileName;
        }
    }
}
