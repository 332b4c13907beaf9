/*
 * Carries the data of the events Task raises: an error kind, a progress snapshot, a finished
 * file's path and a parse result. Each value is set once in its constructor and is read-only
 * afterwards.
 */
using System;
using Parser.Parsers.Base;

namespace Parser.Tasks
{
    public class TaskErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Program prints the enum name as it stands, such as "Error: ParseError".
        /// </summary>
        public TaskErrors Error { get; private set; }

        public TaskErrorEventArgs(TaskErrors error)
        {
            Error = error;
        }
    }

    public class ProgressChangedEventArgs : EventArgs
    {
        public ProgressState State { get; private set; }

        public double Percentage { get; private set; }

        /// <summary>
        /// Shown unchanged by Program, so it holds text that is already formatted rather than a
        /// number.
        /// </summary>
        public string Speed { get; private set; }

        public long FileSize { get; private set; }

        public ProgressChangedEventArgs(ProgressState state, double percentage, string speed, long fileSize)
        {
            State = state;
            Percentage = percentage;
            Speed = speed;
            FileSize = fileSize;
        }
    }

    public class CompleteEventArgs : EventArgs
    {
        public string FilePath { get; private set; }

        public CompleteEventArgs(string filePath, int completedFiles, int totalFiles)
        {
            FilePath = filePath;
        }
    }

    public class ParsedFinishEventArgs : EventArgs
    {
        /// <summary>
        /// Program reads its Title as soon as a task's parse finishes.
        /// </summary>
        public ParseResult ParseResult { get; private set; }

        public ParsedFinishEventArgs(ParseResult parseResult, int length, string format)
        {
            ParseResult = parseResult;
        }
    }
}
