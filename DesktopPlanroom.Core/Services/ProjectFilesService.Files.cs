using System.Diagnostics;

namespace DesktopPlanroom.Core.Services;

public partial class ProjectFilesService
{
    /// <summary>A project's folder: "Project {id}" under the project files folder chosen on the Dashboard.</summary>
    public async Task<string> GetProjectFolderPathAsync(int projectId)
    {
        var root = await _appSettings.GetProjectFilesFolderAsync();
        return Path.Combine(root, $"Project {projectId}");
    }

    public async Task EnsureProjectFolderExistsAsync(int projectId)
    {
        Directory.CreateDirectory(await GetProjectFolderPathAsync(projectId));
    }

    /// <summary>
    /// The folders and files directly inside <paramref name="relativePath"/> ("" for the project
    /// folder itself), each sorted by name; a folder that is gone gives empty lists.
    /// </summary>
    public async Task<ProjectFolderContents> GetProjectFilesAsync(int projectId, string relativePath)
    {
        var projectFolder = await GetProjectFolderPathAsync(projectId);
        var folder = new DirectoryInfo(Path.Combine(projectFolder, relativePath));
        var contents = new ProjectFolderContents();
        if (!folder.Exists)
        {
            return contents;
        }
        foreach (var dir in folder.GetDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
        {
            contents.Folders.Add(new ProjectFolderItem
            {
                Name = dir.Name,
                FullPath = dir.FullName,
                RelativePath = Path.GetRelativePath(projectFolder, dir.FullName),
                ModifiedDate = dir.LastWriteTime,
                FileCount = dir.EnumerateFiles("*", SearchOption.AllDirectories).Count(),
            });
        }
        foreach (var file in folder.GetFiles().OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
        {
            contents.Files.Add(new ProjectFileItem
            {
                Name = file.Name,
                FullPath = file.FullName,
                Extension = file.Extension,
                ModifiedDate = file.LastWriteTime,
                Size = file.Length,
            });
        }
        return contents;
    }

    /// <summary>Creates folders given relative to the project folder, parents included.</summary>
    public async Task CreateFoldersAsync(int projectId, List<string> relativeFolders)
    {
        var projectFolder = await GetProjectFolderPathAsync(projectId);
        foreach (var folder in relativeFolders)
        {
            Directory.CreateDirectory(Path.Combine(projectFolder, folder));
        }
    }

    /// <summary>
    /// Copies files into a folder of the project (relative, "" for the project folder), replacing
    /// files of the same name, and queues each copy for the search index. Returns how many were copied.
    /// </summary>
    public async Task<int> CopyFilesToFolderAsync(int projectId, string relativeFolder, IEnumerable<string> files)
    {
        var target = Path.Combine(await GetProjectFolderPathAsync(projectId), relativeFolder);
        Directory.CreateDirectory(target);
        var copied = 0;
        foreach (var file in files)
        {
            var destination = Path.Combine(target, Path.GetFileName(file));
            File.Copy(file, destination, overwrite: true);
            _searchIndexing?.QueueFile(projectId, destination);
            copied++;
        }
        return copied;
    }

    /// <summary>
    /// Moves files (full paths) into a folder of the project (relative), replacing files of the
    /// same name; the search index drops the old paths and takes the new ones.
    /// </summary>
    public async Task MoveFilesToFolderAsync(int projectId, string relativeFolder, IEnumerable<string> files)
    {
        var target = Path.Combine(await GetProjectFolderPathAsync(projectId), relativeFolder);
        Directory.CreateDirectory(target);
        foreach (var file in files)
        {
            var destination = Path.Combine(target, Path.GetFileName(file));
            File.Move(file, destination, overwrite: true);
            _searchIndexing?.QueueFile(projectId, file);
            _searchIndexing?.QueueFile(projectId, destination);
        }
    }

    /// <summary>Hands the file to the application the system associates with it.</summary>
    public void OpenFileWithDefaultApp(string fullPath) => OpenWithSystem(fullPath);

    /// <summary>Opens the folder in the system's file manager (Explorer on Windows).</summary>
    public void OpenFolderInExplorer(string folderPath) => OpenWithSystem(folderPath);

    private static void OpenWithSystem(string path)
    {
        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true })?.Dispose();
    }
}

/// <summary>What one folder of a project holds. (In Core.Services: ProjectFilesTab imports no models namespace.)</summary>
public class ProjectFolderContents
{
    public List<ProjectFolderItem> Folders { get; } = [];
    public List<ProjectFileItem> Files { get; } = [];
}

public class ProjectFolderItem
{
    public string Name { get; set; } = "";
    public string FullPath { get; set; } = "";
    /// <summary>Relative to the project folder, with the platform's separator.</summary>
    public string RelativePath { get; set; } = "";
    public DateTime ModifiedDate { get; set; }
    /// <summary>Files anywhere beneath the folder.</summary>
    public int FileCount { get; set; }
}

public class ProjectFileItem
{
    public string Name { get; set; } = "";
    public string FullPath { get; set; } = "";
    /// <summary>With the dot, e.g. ".pdf".</summary>
    public string Extension { get; set; } = "";
    public DateTime ModifiedDate { get; set; }
    public long Size { get; set; }

    public string FormattedSize => Size switch
    {
        < 1024 => $"{Size} B",
        < 1024 * 1024 => $"{Size / 1024.0:0.#} KB",
        < 1024L * 1024 * 1024 => $"{Size / (1024.0 * 1024):0.#} MB",
        _ => $"{Size / (1024.0 * 1024 * 1024):0.##} GB",
    };

    /// <summary>The Open Iconic icon shown beside the name.</summary>
    public string IconClass => Extension.ToLowerInvariant() switch
    {
        ".pdf" or ".doc" or ".docx" or ".txt" => "oi-document",
        ".jpg" or ".jpeg" or ".png" or ".gif" => "oi-image",
        ".xls" or ".xlsx" or ".csv" => "oi-spreadsheet",
        _ => "oi-file",
    };
}
