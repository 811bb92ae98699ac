// Stand-in for XMapImport.exe, the command-line importer of DeLorme XMap, a host
// program that can't be had here. It reads the options that ThreadImportFiles
// passes and prints what it was asked to import, a line for each record of the
// shapefile; it writes to no database.
using System;
using System.Collections.Generic;
using System.IO;

namespace XMapImport
{
    static class Program
    {
        static int Main(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>();
            foreach (string arg in args)
            {
                int equals = arg.IndexOf('=');
                if (arg.StartsWith("--") && equals > 2) { options[arg.Substring(2, equals - 2)] = arg.Substring(equals + 1); }
            }

            string sourceFile, layer, login;
            bool createLayer = options.TryGetValue("layer-name", out layer);
            if (!createLayer) { options.TryGetValue("append-layer", out layer); }

            if (!options.TryGetValue("source-file", out sourceFile) || !File.Exists(sourceFile))
            {
                Console.Error.WriteLine("Source file not found: " + sourceFile);
                return 1;
            }
            if (string.IsNullOrEmpty(layer))
            {
                Console.Error.WriteLine("No layer name given (--layer-name or --append-layer).");
                return 2;
            }

            Console.WriteLine("Imported file: " + sourceFile);
            Console.WriteLine((createLayer ? "Created layer: " : "Appended to layer: ") + layer);
            Console.WriteLine("Server: " + Option(options, "target-server") + ", database: " + Option(options, "target-db"));
            if (options.TryGetValue("target-login", out login)) { Console.WriteLine("Login: " + login + ", password: " + Option(options, "target-passwd")); }

            // after the 100-byte file header, each record: its number and content length in 16-bit words, both big-endian
            byte[] shp = File.ReadAllBytes(sourceFile);
            for (int at = 100; at + 8 <= shp.Length; at += 8 + 2 * BigEndian(shp, at + 4))
            {
                Console.WriteLine("Imported record " + BigEndian(shp, at));
            }
            return 0;
        }

        static string Option(Dictionary<string, string> options, string name)
        {
            string value;
            return options.TryGetValue(name, out value) ? value : "";
        }

        static int BigEndian(byte[] bytes, int at)
        {
            return bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3];
        }
    }
}
