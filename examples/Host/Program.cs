// The example host: does Grasshopper's part and no more. `Host.exe list` lists what the plug-in offers;
// `Host.exe run doc.json` builds a document from the file, solves it and prints each component's results.
using System;
using System.IO;
using System.Linq;

namespace StreetDataInsight.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            DocumentRunner.StartWinForms();
            if (args.Length >= 1 && args[0] == "list")
            {
                var server = DocumentRunner.LoadPlugin();
                foreach (var lib in server.Libraries)
                    Console.WriteLine($"Plug-in: {lib.Name} {lib.AssemblyVersion} by {lib.AuthorName}, icon {lib.Icon?.Width}x{lib.Icon?.Height}, category short name {server.CategoryShortNames.FirstOrDefault().Value}");
                foreach (var obj in server.EmitObjects().OrderBy(o => o.Category).ThenBy(o => o.SubCategory).ThenBy(o => o.Name))
                {
                    var icon = obj.Icon_24x24;
                    Console.WriteLine($"{obj.Name} | {obj.NickName} | {obj.Category} | {obj.SubCategory} | icon {(icon == null ? "none" : $"{icon.Width}x{icon.Height}")}");
                }
                return 0;
            }
            if (args.Length >= 2 && args[0] == "run")
            {
                var runner = new DocumentRunner();
                Console.Write(runner.Run(File.ReadAllText(args[1]), Path.GetDirectoryName(Path.GetFullPath(args[1]))));
                return 0;
            }
            Console.Error.WriteLine("usage: Host.exe list | Host.exe run doc.json");
            return 2;
        }
    }
}
