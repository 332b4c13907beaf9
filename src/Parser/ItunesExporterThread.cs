/*
 * Adds a finished task's result file to the iTunes library on a thread of its own and waits until
 * the add completes. For audio tasks it then sets each added track's name and artist from the
 * parse result. Any exception is caught and dropped.
 */
using AuthenticationManager;
using Parser;
using Parser.Tasks;
using System.Threading;

namespace Parser
{
	public class ItunesExporterThread
	{
		private Task task;

		public ItunesExporterThread(Task task)
		{
			this.task = task;
		}

		public void StartExportingAsync()
		{
			Thread thread = new Thread(this.ExportToItunes);
			thread.Start();
		}

		public void ExportToItunes()
		{
			try
			{
				iTunesLib.iTunesApp app = new iTunesLib.iTunesAppClass();
				iTunesLib.IITOperationStatus status = app.LibraryPlaylist.AddFile(this.task.ResultFilePath);
				// Polls every 100 ms until the add completes, because the tracks are read only
				// after it.
				while (status.InProgress)
				{
					Thread.Sleep(100);
				}
				Thread.Sleep(100);
				if (this.task is AudioTask)
				{
					AudioTask audioTask = this.task as AudioTask;
					foreach (iTunesLib.IITTrack track in status.Tracks)
					{
						track.Name = audioTask.VidParseResult.GetSongName();
						track.Artist = audioTask.VidParseResult.Artist;
					}
				}
			}
			catch
			{
			}
		}
	}
}
