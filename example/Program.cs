// Example host: plays the CAD host's part for the plug-in and no more. It draws a small drawing in
// the CAD-host stand-in (a closed pad at elevation 10 on ground that rises from west to east, so
// that both cut and fill occur), makes it the active document, lists its entities with their
// numbers and runs the command named on its command line, answered from standard input.
using System;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using GradingDesign;

static class Program
{
    static int Main(string[] args)
    {
        Database db = new Database();
        Polyline pad = new Polyline { Closed = true, Elevation = 10 };
        pad.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
        pad.AddVertexAt(1, new Point2d(20, 0), 0, 0, 0);
        pad.AddVertexAt(2, new Point2d(20, 20), 0, 0, 0);
        pad.AddVertexAt(3, new Point2d(0, 20), 0, 0, 0);
        db.Add(pad);

        // Ground Z = 9.5 + 0.05 X, triangulated on a 2 m grid from -30 to 50
        TinSurface ground = new TinSurface("Terreno");
        Func<double, double, Point3d> at = (x, y) => new Point3d(x, y, 9.5 + 0.05 * x);
        for (double x = -30; x < 50; x += 2)
            for (double y = -30; y < 50; y += 2)
            {
                ground.AddTriangle(at(x, y), at(x + 2, y), at(x + 2, y + 2));
                ground.AddTriangle(at(x, y), at(x + 2, y + 2), at(x, y + 2));
            }
        db.Add(ground);

        Application.DocumentManager.MdiActiveDocument = new Document(db);
        for (int i = 0; i < db.Entities.Count; i++)
            Console.WriteLine($"{i}: {db.Entities[i].GetType().Name}{(db.Entities[i] is TinSurface s ? " " + s.Name : "")}");

        string name = args.Length > 0 ? args[0] : "";
        MethodInfo command = typeof(GradingCommands).Assembly.GetTypes().SelectMany(t => t.GetMethods())
            .FirstOrDefault(m => string.Equals(m.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName, name, StringComparison.OrdinalIgnoreCase));
        if (command == null)
        {
            Console.WriteLine($"Unknown command: {name}");
            return 1;
        }
        Console.WriteLine($"Command: {command.GetCustomAttribute<CommandMethodAttribute>().GlobalName}");
        command.Invoke(command.IsStatic ? null : Activator.CreateInstance(command.DeclaringType), null);
        Console.WriteLine();
        return 0;
    }
}
