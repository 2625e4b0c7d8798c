namespace Bribenia.ViewModels;

/// <summary>
/// Folder categories: all, unclassified, normal or project; All is the zero default.
/// </summary>
public enum FolderKind
{
    All,
    Unclassified,
    Normal,
    Project,
}
