namespace Parser.Tasks
{
    public enum TaskStatus
    {
        Waiting,
        Downloading,
        Converting,
        Complete,
        Failed
    }

    public enum TaskErrors
    {
        ParseError,
        ConversionError,
        AccessDenied
    }

    public enum ProgressState
    {
        Downloading,
        Converting,
        Reconnecting,
        Pause,
        Error
    }

    /// <summary>
    /// How the parts of a link of several files are joined.
    /// </summary>
    public enum IsMergingVideoFilesNeeded
    {
        NoNeed,
        BinaryMerge,
        FFMpegMerge
    }
}
