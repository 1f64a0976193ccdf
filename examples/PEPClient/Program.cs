/*
 * Runs one plug-in from the command line. It searches STOPEPPlugin.dll for a concrete type
 * implementing IPEPWSPluginInterface whose CommandID equals the first argument, and the optional
 * second and third arguments become Tag1 and Tag2. SupplementData decides whether there is
 * anything to send. If there is, the effective application ID, the URL and every field are written
 * to the console, and PostUploadCallback is then told the upload succeeded. Exit code 2 means bad
 * usage or an unknown command ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using PEPWSCommon;

namespace PEPClient
{
    //
    //  Example PEP client: loads the STOPEPPlugin plug-in of a command ID,
    //  has it fill a packet and, the PEP server being out of reach, prints
    //  the packet instead of uploading it.
    //
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: PEPClient <CommandID> [Tag1 Tag2]");
                return 2;
            }
            // The DLL is looked up in the executable's own folder, not the working directory.
            Assembly plugins = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "STOPEPPlugin.dll"));
            // Select is lazy, so FirstOrDefault stops instantiating at the first match; each type
            // reached needs a public parameterless constructor.
            IPEPWSPluginInterface plugin = plugins.GetTypes()
                .Where(type => typeof(IPEPWSPluginInterface).IsAssignableFrom(type) && !type.IsAbstract)
                .Select(type => (IPEPWSPluginInterface)Activator.CreateInstance(type))
                .FirstOrDefault(candidate => candidate.CommandID() == args[0]);
            if (plugin == null)
            {
                Console.WriteLine("No plug-in has the command ID " + args[0]);
                return 2;
            }

            PEPData pd = new PEPData();
            pd.Tag1 = args.Length > 1 ? args[1] : null;
            pd.Tag2 = args.Length > 2 ? args[2] : null;
            if (!plugin.SupplementData(pd))
            {
                Console.WriteLine("Nothing to upload");
                return 0;
            }

            Console.WriteLine("ApplicationID: " + (pd.applicationIDOverride ?? plugin.ApplicationID()));
            Console.WriteLine("URL: " + pd.PEPURLOverride);
            Console.WriteLine("Tag1: " + pd.Tag1);
            foreach (var fields in new[] { pd.CustomEnvironmentFields, pd.ApplicationDataFields })
            {
                foreach (KeyValuePair<string, string> field in fields ?? new Dictionary<string, string>())
                {
                    Console.WriteLine(field.Key + ": " + field.Value);
                }
            }
            plugin.PostUploadCallback("UPLOAD_OK");
            return 0;
        }
    }
}
