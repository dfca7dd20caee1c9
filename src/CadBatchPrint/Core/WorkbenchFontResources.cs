/*
 * Locates font files and matches installed font faces. A request resolves to an existing rooted
 * path if there is one. Otherwise it tries the bare file name in the repository folder, then in
 * the bundled folder, and last the host lookup. Each name is tried as given and, when it has no
 * extension, again with .shx appended. Face matching compares a registry entry with a family name
 * plus a style suffix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CadBatchPrint.Core
{
    public static class WorkbenchFontResources
    {
        public static IEnumerable<string> Names(string requested)
        {
            if (string.IsNullOrWhiteSpace(requested)) yield break;
            yield return requested;
            // 未带扩展名时再按 SHX 字体文件名查找。
            if (string.IsNullOrWhiteSpace(Path.GetExtension(requested))) yield return requested + ".shx";
        }

        public static IEnumerable<string> RepositoryPaths(string requested, string repository, string bundled)
        {
            // Only the file name is used, so any directory in the request is ignored; for each
            // name variant the repository comes before the bundled folder.
            foreach (var name in Names(Path.GetFileName(requested ?? "")))
            {
                yield return Path.Combine(repository, name);
                yield return Path.Combine(bundled, name);
            }
        }

        public static string ResolveRequested(string requested, string repository, string bundled,
            Func<string, string> findHost)
        {
            if (string.IsNullOrWhiteSpace(requested)) return null;
            if (Path.IsPathRooted(requested) && File.Exists(requested)) return requested;
            var resource = RepositoryPaths(requested, repository, bundled).FirstOrDefault(File.Exists);
            if (resource != null) return resource;
            // The host lookup receives the original request, not only its file name.
            foreach (var name in Names(requested))
            {
                var hostFile = findHost(name);
                if (!string.IsNullOrWhiteSpace(hostFile) && File.Exists(hostFile)) return hostFile;
            }
            return null;
        }

        public static bool MatchesRegisteredFace(string registryName, string family, bool bold, bool italic)
        {
            if (string.IsNullOrWhiteSpace(registryName) || string.IsNullOrWhiteSpace(family)) return false;
            // Cuts the text from the last ' (' onward, so 'Arial Bold (TrueType)' becomes 'Arial
            // Bold'.
            var suffix = registryName.LastIndexOf(" (", StringComparison.Ordinal);
            if (suffix >= 0) registryName = registryName.Substring(0, suffix);
            var names = new List<string> { family.Trim().TrimStart('@') };
            // The Chinese and English names of Microsoft YaHei count as the same family.
            if (names[0].Equals("Microsoft YaHei", StringComparison.OrdinalIgnoreCase)) names.Add("微软雅黑");
            if (names[0].Equals("微软雅黑", StringComparison.OrdinalIgnoreCase)) names.Add("Microsoft YaHei");
            var style = bold ? italic ? " Bold Italic" : " Bold" : italic ? " Italic" : "";
            // An entry may list several faces joined by '&'. A face matches the exact family plus
            // style, or 'Regular' for plain style, or 'BoldItalic' without a space.
            foreach (var installedName in registryName.Split('&').Select(n => n.Trim().TrimStart('@')))
                foreach (var name in names)
                    if (installedName.Equals(name + style, StringComparison.OrdinalIgnoreCase) ||
                        !(bold || italic) && installedName.Equals(name + " Regular", StringComparison.OrdinalIgnoreCase) ||
                        bold && italic && installedName.Equals(name + " BoldItalic", StringComparison.OrdinalIgnoreCase))
                        return true;
            return false;
        }
    }
}
