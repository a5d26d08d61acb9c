// Stand-in for the CAD host's application, editor and runtime (Autodesk.AutoCAD.ApplicationServices,
// .EditorInput, .Runtime). The host program is not rebuilt: the active document is set by whoever
// plays the host (the example or a test), messages go to the console, and each prompt is answered
// by one line of standard input, as typed at the host's command line.
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }
    }

    public class Document
    {
        public Document(Database database)
        {
            Database = database;
            Editor = new Editor(database);
        }

        public Database Database { get; }
        public Editor Editor { get; }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK, None, Cancel, Error }

    public class PromptResult
    {
        public PromptStatus Status { get; set; }
        public string StringResult { get; set; }
    }

    public class PromptDoubleResult : PromptResult
    {
        public double Value { get; set; }
    }

    public class PromptEntityResult : PromptResult
    {
        public ObjectId ObjectId { get; set; }
    }

    public class PromptDoubleOptions
    {
        public PromptDoubleOptions(string message) { Message = message; }
        public string Message { get; }
        public double DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public class Editor
    {
        private readonly Database _database;

        public Editor(Database database) { _database = database; }

        public void WriteMessage(string message) => Console.Write(message);

        // Writes the prompt and reads the answer, echoed so that the console reads like the
        // host's command line. null when the input has ended: the prompt is cancelled.
        private string Ask(string message)
        {
            Console.Write(message);
            string line = Console.In.ReadLine();
            Console.WriteLine(line);
            return line?.Trim();
        }

        public PromptResult GetString(string message)
        {
            string line = Ask(message);
            return new PromptResult { Status = line == null ? PromptStatus.Cancel : PromptStatus.OK, StringResult = line };
        }

        /// <summary>An empty answer takes the default when there is one.</summary>
        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            string line = Ask(options.Message);
            if (line == null) return new PromptDoubleResult { Status = PromptStatus.Cancel };
            if (line.Length == 0) return new PromptDoubleResult { Status = options.UseDefaultValue ? PromptStatus.OK : PromptStatus.None, Value = options.DefaultValue };
            bool ok = double.TryParse(line, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value);
            return new PromptDoubleResult { Status = ok ? PromptStatus.OK : PromptStatus.Error, Value = value };
        }

        /// <summary>The answer is the keyword that it begins; an empty answer gives None.</summary>
        public PromptResult GetKeywords(string message, params string[] globalKeywords)
        {
            string line = Ask(message);
            if (line == null) return new PromptResult { Status = PromptStatus.Cancel };
            if (line.Length == 0) return new PromptResult { Status = PromptStatus.None };
            string keyword = Array.Find(globalKeywords, k => k.StartsWith(line, StringComparison.OrdinalIgnoreCase));
            return new PromptResult { Status = keyword == null ? PromptStatus.Error : PromptStatus.OK, StringResult = keyword };
        }

        /// <summary>The answer is the number of an entity in the drawing.</summary>
        public PromptEntityResult GetEntity(string message)
        {
            string line = Ask(message);
            if (line == null) return new PromptEntityResult { Status = PromptStatus.Cancel };
            if (!int.TryParse(line, out int index) || index < 0 || index >= _database.Entities.Count) return new PromptEntityResult { Status = PromptStatus.Error };
            return new PromptEntityResult { Status = PromptStatus.OK, ObjectId = _database.Entities[index].ObjectId };
        }
    }
}

namespace Autodesk.AutoCAD.Runtime
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }
}
