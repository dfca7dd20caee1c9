// Stand-in for the CAD host's documents (Autodesk.AutoCAD.ApplicationServices), written from the plug-in's
// callers: a document is an open drawing file with its database and editor; the collection opens, activates and
// closes them. It is not the host's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    /// <summary>The open documents, in the order they were opened; enumerating gives <see cref="Document"/>s.</summary>
    public sealed class DocumentCollection : IEnumerable
    {
        private readonly List<Document> documents = new List<Document>();
        private Document active;

        internal DocumentCollection() { }

        public event DocumentCollectionEventHandler DocumentToBeDestroyed;

        /// <summary>The document that prompts and commands go to; setting it also makes its database the working one.</summary>
        public Document MdiActiveDocument
        {
            get => active;
            set
            {
                if (value != null && !documents.Contains(value)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The document is not open.");
                active = value;
                HostApplicationServices.WorkingDatabase = value?.Database;
            }
        }

        /// <summary>Runs the callback at once: commands of the stand-in host already run in the command context.</summary>
        public Task ExecuteInCommandContextAsync(Func<object, Task> callback, object data) => callback(data);

        internal Document OpenFile(string fileName)
        {
            string path = Path.GetFullPath(fileName);
            if (documents.Any(d => string.Equals(d.Name, path, StringComparison.OrdinalIgnoreCase)))
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The drawing is already open: " + path);
            var database = new Database(false, true);
            database.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, null);
            var document = new Document(database, path);
            documents.Add(document);
            MdiActiveDocument = document;
            return document;
        }

        internal void CloseDocument(Document document)
        {
            if (!documents.Contains(document)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The document is not open.");
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(document));
            documents.Remove(document);
            if (active == document) MdiActiveDocument = documents.LastOrDefault();
            document.Database.Dispose();
        }

        public IEnumerator GetEnumerator() => documents.ToList().GetEnumerator();
    }

    public static class DocumentCollectionExtension
    {
        /// <summary>
        /// Opens a drawing file and makes it the active document. Read-only changes nothing here: the stand-in saves
        /// no document (only databases, through SaveAs).
        /// </summary>
        public static Document Open(this DocumentCollection documents, string fileName, bool forReadOnly) =>
            documents.OpenFile(fileName);
    }

    public static class DocumentExtension
    {
        /// <summary>Closes the document and drops its unsaved changes.</summary>
        public static void CloseAndDiscard(this Document document) => Core.Application.DocumentManager.CloseDocument(document);
    }

    /// <summary>An open drawing: the file's database, an editor for prompts, and the state it was saved in.</summary>
    public sealed class Document
    {
        private readonly string savedState;

        internal Document(Database database, string name)
        {
            Database = database;
            Name = name;
            Editor = new Editor(this);
            savedState = DrawingState.Of(database);
        }

        public Database Database { get; }
        public Editor Editor { get; }

        /// <summary>The full path of the drawing file.</summary>
        public string Name { get; }

        /// <summary>True when the database differs from the file as it was opened (the DBMOD system variable).</summary>
        internal bool IsModified => DrawingState.Of(Database) != savedState;

        public DocumentLock LockDocument() => new DocumentLock();

        /// <summary>
        /// Queues text as if typed at the command line: a space or a new line ends each entry (a command name or a
        /// prompt's answer), cancel characters are dropped. The host runs it after the current command.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            if (activate) Core.Application.DocumentManager.MdiActiveDocument = this;
            Editor.Send(command);
        }
    }

    /// <summary>
    /// A lock on a document's database, taken by code that runs outside a command; Dispose releases it. The stand-in
    /// host runs everything on one thread, so no other code waits on it.
    /// </summary>
    public sealed class DocumentLock : IDisposable
    {
        internal DocumentLock() { }

        public void Dispose() { }
    }

    /// <summary>The whole content of a database as its drawing file would hold it, to tell whether it changed.</summary>
    internal static class DrawingState
    {
        public static string Of(Database database)
        {
            string path = Path.Combine(Path.GetTempPath(), "standin-state-" + Guid.NewGuid().ToString("N") + ".dwg");
            try
            {
                DrawingFile.Save(database, path);
                return File.ReadAllText(path);
            }
            finally { File.Delete(path); }
        }
    }
}
