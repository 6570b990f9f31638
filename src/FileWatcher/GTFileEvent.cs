using System.IO;

namespace service.FileWatcher;

/// <summary>
///     GTFileEventHandler Helper
/// </summary>
public class GTFileEvent
{
    /// <summary>
    ///     Constructor
    /// </summary>
    /// <param name="fileEvent"></param>
    public GTFileEvent(FileSystemEventArgs fileEvent)
    {
        // Only rename events carry old names; for all other changes OldName and OldFullPath stay
        // null.
        if (fileEvent is RenamedEventArgs eventArgs)
        {
            OldName = eventArgs.OldName;
            OldFullPath = eventArgs.OldFullPath;
        }

        Name = fileEvent.Name;
        FullPath = fileEvent.FullPath;
        ChangeType = fileEvent.ChangeType;
    }

    /// <summary>
    ///     The file change type
    /// </summary>
    public WatcherChangeTypes ChangeType { get; }

    /// <summary>
    ///     The fully qualified path
    /// </summary>
    public string FullPath { get; }

    /// <summary>
    ///     The file name
    /// </summary>
    public string Name { get; }

    /// <summary>
    ///     The old fully qualified path (null if not renamed)
    /// </summary>
    public string OldFullPath { get; }

    /// <summary>
    ///     The old file name (null if not renamed)
    /// </summary>
    public string OldName { get; }
}
