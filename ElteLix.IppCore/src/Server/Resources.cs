/*
 * Loads every embedded resource of this assembly into a static map the first time the class is
 * used. Keys are the last two dot-separated segments of the resource name, lowercased, so
 * Ns.Web.Printer.png becomes printer.png. HTML resources are stored as UTF-8 strings and all
 * others as byte arrays. IppServer serves icons from this map and replaces them through
 * SetPrinterIcons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace ElteLix.IppCore.Server
{
    class Resources
    {
        public static readonly Dictionary<string, object> Web;

        static Resources()
        {
            Web = new Dictionary<string, object>();

            var asm = Assembly.GetExecutingAssembly();
            foreach (var name in asm.GetManifestResourceNames())
            {
                var nameItems = name.Split('.');
                // Names that share their last two segments overwrite each other, and a name
                // without dots is used whole.
                var key = ((nameItems.Length > 1) ? nameItems[nameItems.Length - 2] + "." + nameItems[nameItems.Length - 1] : name).ToLower();
                using (var rs = asm.GetManifestResourceStream(name))
                {
                    using (var ms = new MemoryStream())
                    {
                        // A missing stream leaves an empty byte array.
                        rs?.CopyTo(ms);

                        var bytes = ms.ToArray();
                        Web[key] = bytes;
                        if (key.EndsWith("html"))
                        {
                            Web[key] = Encoding.UTF8.GetString(bytes);
                        }
                    }
                }
            }
        }
    }
}
