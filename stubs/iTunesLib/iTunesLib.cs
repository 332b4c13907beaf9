// A stand-in for the COM library of iTunes, a program that can't run here. It holds only the members
// that ItunesExporterThread calls, and keeps its library as a plain text file in the working folder,
// "iTunes Library.txt", one track a line: file path, name and artist, separated by tabs.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace iTunesLib
{
    public interface iTunesApp
    {
        IITLibraryPlaylist LibraryPlaylist { get; }
    }

    public interface IITLibraryPlaylist
    {
        IITOperationStatus AddFile(string filePath);
    }

    public interface IITOperationStatus
    {
        bool InProgress { get; }

        IEnumerable<IITTrack> Tracks { get; }
    }

    public interface IITTrack
    {
        string Name { get; set; }

        string Artist { get; set; }
    }

    public class iTunesAppClass : iTunesApp, IITLibraryPlaylist
    {
        internal const string LibraryFile = "iTunes Library.txt";

        public IITLibraryPlaylist LibraryPlaylist
        {
            get { return this; }
        }

        /// <summary>
        /// Adds the file to the library, named after the file; the import is done at once.
        /// </summary>
        public IITOperationStatus AddFile(string filePath)
        {
            Track track = new Track(filePath);
            track.Name = Path.GetFileNameWithoutExtension(filePath);
            return new OperationStatus(track);
        }

        private class OperationStatus : IITOperationStatus
        {
            public OperationStatus(IITTrack track)
            {
                Tracks = new[] { track };
            }

            public bool InProgress
            {
                get { return false; }
            }

            public IEnumerable<IITTrack> Tracks { get; private set; }
        }

        private class Track : IITTrack
        {
            private readonly string filePath;

            private string name = "";

            private string artist = "";

            public Track(string filePath)
            {
                this.filePath = filePath;
            }

            public string Name
            {
                get { return name; }
                set { name = value; Save(); }
            }

            public string Artist
            {
                get { return artist; }
                set { artist = value; Save(); }
            }

            /// <summary>
            /// Writes the track's line of the library, in place of the line it had.
            /// </summary>
            private void Save()
            {
                List<string> lines = File.Exists(LibraryFile) ? File.ReadAllLines(LibraryFile).ToList() : new List<string>();
                lines.RemoveAll(line => line.Split('\t')[0] == filePath);
                lines.Add(filePath + "\t" + name + "\t" + artist);
                File.WriteAllLines(LibraryFile, lines);
            }
        }
    }
}
