namespace PhotoDriveViewer.Models;

/// <summary>A folder the user browses as a library; saved in libraries.json.</summary>
public sealed class PhotoLibrary
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string FolderPath { get; set; } = "";
    public bool IsExternalVolume { get; set; }
    public DateTime DateAdded { get; set; }
    public bool JunkClassificationCompleted { get; set; }
}
