using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OneWaySync
{
    /// <summary>
    /// Определяет тип проекта в исходной папке и даёт его служебные и важные папки.
    /// Unity: есть Assets и ProjectSettings; Visual Studio: есть .sln или .csproj.
    /// </summary>
    public static class ProjectDetector
    {
        /// <summary>
        /// Only the folder itself is checked, not its subfolders. Unity wins: a folder with Assets
        /// and ProjectSettings is Unity even if it also holds a .sln. A null, empty or missing
        /// folder gives None.
        /// </summary>
        public static ProjectType Detect(string folder)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return ProjectType.None;
            if (Directory.Exists(Path.Combine(folder, "Assets")) && Directory.Exists(Path.Combine(folder, "ProjectSettings")))
                return ProjectType.Unity;
            // Only files lying directly in the folder count.
            if (Directory.EnumerateFiles(folder, "*.sln").Any() || Directory.EnumerateFiles(folder, "*.csproj").Any())
                return ProjectType.VisualStudio;
            return ProjectType.None;
        }

        public static string GetDisplayName(ProjectType type)
        {
            switch (type)
            {
                case ProjectType.Unity: return "проект Unity";
                case ProjectType.VisualStudio: return "проект Visual Studio";
                default: return "обычная папка";
            }
        }

        /// <summary>Служебные папки и файлы — маски из ExclusionMatcher, все рекомендованы.</summary>
        public static List<ExclusionItem> GetServiceFolders(ProjectType type)
        {
            // None has no masks, so it yields an empty list.
            var masks = type == ProjectType.Unity ? ExclusionMatcher.GetUnityMasks()
                : type == ProjectType.VisualStudio ? ExclusionMatcher.GetVsMasks()
                : new List<string>();
            // A mask containing '*' stands for generated files; any other mask names a generated
            // folder.
            return masks.Select(m => new ExclusionItem
            {
                Name = m,
                Mask = m,
                Description = m.IndexOf('*') >= 0 ? "создаваемые файлы" : "создаваемая папка",
                IsRecommended = true
            }).ToList();
        }

        /// <summary>
        /// Unlike service folders, these are not marked recommended. None gives an empty list.
        /// </summary>
        public static List<ExclusionItem> GetImportantFolders(ProjectType type)
        {
            var items = new List<ExclusionItem>();
            if (type == ProjectType.Unity)
            {
                items.Add(new ExclusionItem { Name = "Assets", Mask = "Assets", Description = "сцены, скрипты и ресурсы" });
                items.Add(new ExclusionItem { Name = "ProjectSettings", Mask = "ProjectSettings", Description = "настройки проекта" });
                items.Add(new ExclusionItem { Name = "Packages", Mask = "Packages", Description = "список пакетов" });
            }
            else if (type == ProjectType.VisualStudio)
            {
                items.Add(new ExclusionItem { Name = "*.sln", Mask = "*.sln", Description = "решение" });
                items.Add(new ExclusionItem { Name = "*.csproj", Mask = "*.csproj", Description = "файлы проектов" });
                items.Add(new ExclusionItem { Name = "Properties", Mask = "Properties", Description = "свойства проектов" });
            }
            return items;
        }
    }
}
