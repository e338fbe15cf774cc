// Does the part of the host program, which cannot be had here: finds the plug-in's import by its
// MEF contract, calls it and prints what it returns.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using ScaffoldMsmsImportExport;

namespace ScaffoldImportExample
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            var pluginFolder = Path.GetDirectoryName(typeof(MsmsReaderApi).Assembly.Location);
            using (var container = new CompositionContainer(new DirectoryCatalog(pluginFolder)))
            {
                var imports = container.GetExports<Func<IEnumerable<IDictionary<string, object>>>, IDictionary<string, object>>(
                    "Nonlinear.Rothbury.Lcms.ProteinIdImportMethod2");
                foreach (var import in imports)
                {
                    Console.WriteLine(import.Metadata["Title"]);
                    var hits = import.Value();
                    if (hits == null)
                    {
                        Console.WriteLine("Nothing was imported.");
                        continue;
                    }
                    foreach (var hit in hits)
                    {
                        Console.WriteLine(string.Join(", ", hit.Select(entry => entry.Key + "=" + entry.Value)));
                    }
                }
            }
        }
    }
}
