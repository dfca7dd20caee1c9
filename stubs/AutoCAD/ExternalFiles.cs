// Stand-in for the CAD host's external files (Autodesk.AutoCAD.DatabaseServices): the xref graph of a drawing,
// raster image and underlay definitions, and the host's file search, written from the plug-in's callers. The
// stand-in does not load xref drawings into their blocks. It is not the host's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum FindFileHint
    {
        Default = 0,
        EmbeddedImageFile = 4,
    }

    public partial class HostApplicationServices
    {
        public static HostApplicationServices Current { get; } = new HostApplicationServices();

        /// <summary>Finds a file: as given when it exists, else by its name next to the drawing or in the current
        /// folder; throws when none has it.</summary>
        public virtual string FindFile(string fileName, Database database, FindFileHint hint)
        {
            if (string.IsNullOrWhiteSpace(fileName)) throw new Runtime.Exception(Runtime.ErrorStatus.FileNotFound, fileName ?? "");
            if (File.Exists(fileName)) return Path.GetFullPath(fileName);
            string name = Path.GetFileName(fileName);
            var folders = new List<string>();
            if (!string.IsNullOrEmpty(database?.Filename)) folders.Add(Path.GetDirectoryName(Path.GetFullPath(database.Filename)));
            folders.Add(Environment.CurrentDirectory);
            foreach (string folder in folders)
            {
                string candidate = Path.Combine(folder, name);
                if (File.Exists(candidate)) return Path.GetFullPath(candidate);
            }
            throw new Runtime.Exception(Runtime.ErrorStatus.FileNotFound, fileName);
        }
    }

    public partial class GraphNode
    {
        internal readonly List<GraphNode> Incoming = new List<GraphNode>();

        public int NumIn => Incoming.Count;
        public GraphNode In(int index) => Incoming[index];
    }

    public partial class XrefGraphNode : GraphNode
    {
        public string Name { get; internal set; }
        public ObjectId BlockTableRecordId { get; internal set; }
        /// <summary>The xref's drawing when it is loaded; the stand-in loads none, so it is null but for the host.</summary>
        public Database Database { get; internal set; }
    }

    /// <summary>The host drawing (node 0) and one node per xref block, each referenced by the host.</summary>
    public partial class XrefGraph : IDisposable
    {
        internal readonly List<XrefGraphNode> Nodes = new List<XrefGraphNode>();

        public int NumNodes => Nodes.Count;
        public XrefGraphNode GetXrefNode(int index) => Nodes[index];
        public void Dispose() { }
    }

    public partial class Database
    {
        public XrefGraph GetHostDwgXrefGraph(bool includeGhosts)
        {
            var graph = new XrefGraph();
            var host = new XrefGraphNode { Name = Path.GetFileNameWithoutExtension(Filename ?? ""), Database = this };
            graph.Nodes.Add(host);
            foreach (BlockTableRecord block in Blocks?.Records.OfType<BlockTableRecord>() ?? Enumerable.Empty<BlockTableRecord>())
            {
                if (!block.IsFromExternalReference) continue;
                var node = new XrefGraphNode { Name = block.Name, BlockTableRecordId = block.ObjectId };
                node.Incoming.Add(host);
                graph.Nodes.Add(node);
            }
            return graph;
        }

        /// <summary>The stand-in keeps xref blocks as they are: it loads no xref drawing.</summary>
        public void ResolveXrefs(bool useThreadEngine, bool doNewOnly) { }
    }

    /// <summary>The definition of a raster image, kept in the image dictionary (ACAD_IMAGE_DICT).</summary>
    public partial class RasterImageDef : DBObject
    {
        public string SourceFileName { get; set; } = "";

        /// <summary>True once Load found the image file.</summary>
        public bool IsLoaded { get; private set; }

        /// <summary>Finds the image file (next to the drawing when the path is relative); throws when it is missing.</summary>
        public void Load()
        {
            CheckWrite();
            HostApplicationServices.Current.FindFile(SourceFileName, Database, FindFileHint.EmbeddedImageFile);
            IsLoaded = true;
        }

        public static ObjectId GetImageDictionary(Database database)
        {
            var named = database.NamedObjectsDictionaryId.Target as DBDictionary;
            return named != null && named.Contains("ACAD_IMAGE_DICT") ? named.GetAt("ACAD_IMAGE_DICT") : ObjectId.Null;
        }
    }

    /// <summary>The definition of an underlay (a PDF, DWF or DGN file shown under the drawing).</summary>
    public partial class UnderlayDefinition : DBObject
    {
        public string SourceFileName { get; set; } = "";
    }
}
