/*
 * Parses command-line switches into a settings dictionary and into flags on a ClientBrandingMgr,
 * then has that manager validate the settings and brand a Windows client package. Value switches
 * such as /c, /p and /u store the argument that follows them under a fixed key, while flag
 * switches such as /v and /nosign set booleans on the manager directly. PrepareBrandingDict runs
 * before BrandWindowsClientPackage, and a non-empty string from either is treated as an error
 * message. Before branding starts, the collected settings are echoed to the console with the two
 * password entries masked.
 */
using System;
using System.Collections.Generic;
using user;


namespace CSBrand
{
    class Program
    {
        static void Main(string[] args)
        {
            // With no arguments only the usage text is printed and nothing else runs.
            if (args.Length == 0)

                Console.WriteLine("CSBrand /c certpath /p certpwd /u username /up password" +
                    "\nCSBrand /ev EVCertName /u username /up password  /t TimestampServer" +
                    "\n CSBrand /csp CertProvider /kc KeryPairName /c CertFilePath /u username /up password");

            else
            {
                // The manager is created before parsing because /u, /up and the flag switches
                // write to it directly, while the other values reach it only through the
                // dictionary.
                ClientBrandingMgr cb = new ClientBrandingMgr();

                // Keys are fixed names, so a repeated switch overwrites the earlier value: "/c a
                // /c b" keeps "b".
                Dictionary<string, string> dict = new Dictionary<string, string>();
                // Switches match case-insensitively because string.Compare is called with
                // ignoreCase true, so "/C" works like "/c". An argument that matches no switch is
                // skipped silently.
                for (int i = 0; i < args.Length; i++)
                {


                    if (0 == string.Compare(args[i], "/c", true))
                    {
                        // A value switch in the last position has no value to read, so the whole
                        // run stops with "bad parameter" before anything is prepared or branded.
                        // For args {"/c"}, i is 0 and Length - 1 is 0, so the check 0 < 0 fails.
                        if (!(i < args.Length - 1))
                        {
                            Console.WriteLine("bad parameter");
                            return;
                        }
                        dict["CertPath"] = args[i + 1];
                        // Advancing i consumes the value so the loop does not treat it as a
                        // switch. In "/c /v", the text "/v" becomes the certificate path and does
                        // not turn on verbose output.
                        i++;
                    } else
                    if (0 == string.Compare(args[i], "/t", true))
                    {
                        if (!(i < args.Length - 1))
                        {
                            Console.WriteLine("bad parameter");
                            return;
                        }
                        dict["TimestampServer"] = args[i + 1];
                        i++;
                    }
                    else
                    if (0 == string.Compare(args[i], "/p", true))
                    {
                        if (!(i < args.Length - 1))
                        {
                            Console.WriteLine("bad parameter");
                            return;
                        }
                        dict["CertPwd"] = args[i + 1];
                        i++;
                    } else
                    if (0 == string.Compare(args[i], "/csp", true))
                    {
                        if (!(i < args.Length - 1))
                        {
                            Console.WriteLine("bad parameter");
                            return;
                        }
                        dict["CertProvider"] = args[i + 1];
                        i++;
                    }
                    else
                    if (0 == string.Compare(args[i], "/kc", true))
                    {
                        if (!(i < args.Length - 1))
                        {
                            Console.WriteLine("bad parameter");
                            return;
                        }
                        dict["KeyPairName"] = args[i + 1];
                        i++;
                    }
                    else
                    if (0 == string.Compare(args[i], "/ev", true))
                    {
                        if (!(i < args.Length - 1))
                        {
                            Console.WriteLine("bad parameter");
                            return;
                        }
                        dict["EVCertName"] = args[i + 1];
                        i++;
                    } else
                    if (0 == string.Compare(args[i], "/el", true))
                    {
                        if (!(i < args.Length - 1))
                        {
                            Console.WriteLine("bad parameter");
                            return;
                        }
                        dict["ExternalUrl"] = args[i + 1];
                        i++;
                    } else
                    if (0 == string.Compare(args[i], "/lg", true))
                    {
                        if (!(i < args.Length - 1))
                        {
                            Console.WriteLine("bad parameter");
                            return;
                        }
                        dict["LegacyClient"] = args[i + 1];
                        i++;
                    } else
                    if (0 == string.Compare(args[i], "/i", true))
                    {
                        if (!(i < args.Length - 1))
                        {
                            Console.WriteLine("bad parameter");
                            return;
                        }
                        dict["CertIssuer"] = args[i + 1];
                        i++;
                    } else

                    if (0 == string.Compare(args[i], "/u", true))
                    {
                        if (!(i < args.Length - 1))
                        {
                            Console.WriteLine("bad parameter");
                            return;
                        }
                        dict["BrandUserName"] = args[i + 1];
                        // The user name goes into the dictionary, where it is printed and passed
                        // to PrepareBrandingDict, and also onto the manager property.
                        cb.BrandUserName = args[i + 1];
                        i++;
                    }
                    else
                    if (0 == string.Compare(args[i], "/up", true))
                    {
                        if (!(i < args.Length - 1))
                        {
                            Console.WriteLine("bad parameter");
                            return;
                        }
                        dict["BrandPassword"] = args[i + 1];
                        // The password is stored in both places as well, and the dictionary copy
                        // is masked when the settings are echoed.
                        cb.BrandPassword = args[i + 1];
                        i++;
                    }
                    else if (0 == string.Compare(args[i], "/v", true))
                    {
                        // Flag switches take no value, so i is not advanced after them.
                        cb.Verbose = true;
                    }
                    else if (0 == string.Compare(args[i], "/v3", true))
                    {
                        cb.Verbose3 = true;
                    } else
                    if (0 == string.Compare(args[i], "/nosign", true))
                    {
                        cb.NoSign = true;
                    }
                    else
                    if (0 == string.Compare(args[i], "/noupload", true))
                    {
                        cb.NoUpload = true;
                    }else
                    if (0 == string.Compare(args[i], "/ct", true))
                    {
                        cb.ConsoleMsg = true;
                    }


                }
                // PrepareBrandingDict receives every collected value. A non-empty return is
                // printed and ends the run before the settings are echoed or branding is
                // attempted.
                String msg = cb.PrepareBrandingDict(dict);
                if(!string.IsNullOrEmpty(msg))
                {
                    Console.WriteLine(msg);
                    return;
                }
                Console.WriteLine("++++++++++++++++++++++++++++++++++++++++++++++++++");
                foreach (var key in dict.Keys)
                {
                    // Only CertPwd and BrandPassword are masked. Every other value, including the
                    // user name, prints as given.
                    string value = (key == "CertPwd" || key == "BrandPassword") ? "******" : dict[key];
                    Console.WriteLine(key + "=" + value);
                }
                Console.WriteLine("--------------------------------------------------\n\n\n");
                
                // A null or empty result from BrandWindowsClientPackage means success and is
                // reported through trace_c. Any other result goes to trace_e with a "Failed:"
                // prefix.
                msg = cb.BrandWindowsClientPackage();
                if (string.IsNullOrEmpty(msg))
                    cb.trace_c("Branding Succeed");
                else
                    cb.trace_e("Failed:" + msg);
               
            }
        }
    }
}
