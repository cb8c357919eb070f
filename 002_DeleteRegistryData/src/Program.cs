/*
 * Deletes one named value from a registry key given on the command line and returns an exit code:
 * 0 on success, -2 with fewer than two arguments, -3 when the key cannot be opened, and -1 when an
 * exception is thrown.
 */
using Microsoft.Win32;
using System;
using System.Linq;

namespace DeleteRegistryData
{
    class Program
    {
        static int Main(string[] args)
        {
            int result = -1;
            RegistryKey objRegKey = null;
            try
            {

                string key = string.Empty;
                string valueName = string.Empty;


                if (args.Count() > 1)
                {
                    key = args[0];
                    valueName = args[1];

                    // Only these two root prefixes are recognised; any other root leaves objRegKey
                    // null and yields -3.
                    if (key.Contains(@"HKEY_LOCAL_MACHINE\"))
                    {
                        key = key.Replace(@"HKEY_LOCAL_MACHINE\", "");
                        // The key is opened writable because DeleteValue needs write access.
                        objRegKey = Registry.LocalMachine.OpenSubKey(key, true);
                    }
                    else if (key.Contains(@"HKEY_CURRENT_USER\"))
                    {
                        key = key.Replace("HKEY_CURRENT_USER\\", "");
                        objRegKey = Registry.CurrentUser.OpenSubKey(key, true);
                    }

                    if (objRegKey != null)
                    {
                        // An empty value name skips the deletion but still reports success.
                        if (!string.IsNullOrEmpty(valueName))
                        {
                            objRegKey.DeleteValue(valueName);
                        }
                        result = 0;
                    }
                    else
                    {
                        result = -3;
                    }

                }
                else
                {
                    result = -2;
                }

            }
            catch (Exception ex)
            {
                // The result stays at its initial -1 here.
                Console.WriteLine(ex.Message);
            }
            finally
            {
                // The finally block closes the key even after an exception.
                if (objRegKey != null)
                {
                    objRegKey.Close();
                }

            }
            return result;
        }
    }
}
