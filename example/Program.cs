// Does the CAD host's part, through the host stand-in, so the plug-in can be started here: one
// document in millimetres holding the points of a file, pre-selected, then each line typed on
// standard input run as a command script.
using System;
using System.Globalization;
using System.IO;
using Rhino;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace Calrero.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <points file>");
                return 2;
            }

            RhinoDoc doc = RhinoDoc.Create(UnitSystem.Millimeters);
            PlugIn.Load(typeof(CalreroPlugin).Assembly);

            int read = 0, skipped = 0;
            foreach (string line in File.ReadLines(args[0]))
            {
                if (TryParsePoint(line, out Point3d p))
                {
                    doc.Objects.Select(doc.Objects.AddPoint(p));
                    read++;
                }
                else
                {
                    skipped++;
                }
            }
            Console.WriteLine("{0} points read from {1} and selected; {2} line(s) skipped.", read, args[0], skipped);

            // Prompts that a command line leaves open are answered from the same input.
            RhinoApp.SetInput(Console.In);
            string command;
            while ((command = Console.ReadLine()) != null)
            {
                if (command.Trim().Length == 0) continue;
                RhinoApp.RunScript(command, true);
                Console.WriteLine("{0}: {1}", command.Trim(), RhinoApp.LastCommandResult);
                RhinoApp.Wait();
            }

            doc.Close();
            PlugIn.Shutdown();
            return 0;
        }

        /// <summary>One point a line: "x y z" or "x,y,z".</summary>
        static bool TryParsePoint(string line, out Point3d point)
        {
            point = Point3d.Unset;
            string[] parts = line.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
            var c = new double[3];
            if (parts.Length != 3) return false;
            for (int i = 0; i < 3; i++)
            {
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out c[i])) return false;
            }
            point = new Point3d(c[0], c[1], c[2]);
            return true;
        }
    }
}
