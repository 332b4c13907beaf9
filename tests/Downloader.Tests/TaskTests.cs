/*
 * Runs whole download tasks end to end. Each test first puts pages and media under web addresses
 * with Web.Put. It then builds a TaskRun with its own temporary folder and TasksManager, starts a
 * VideoTask or AudioTask with a parser, and waits for the task's Error or Complete event. TaskRun
 * records every progress state and then the ending event in one shared list, and WaitForEnd
 * returns the last entry, so assertions compare strings like "Complete <folder>/<name>" or "Error
 * <kind>". Test media is made with ffmpeg's lavfi sources and read back with TagLib. The throttled
 * tests change the process-wide speed limit, so they sit in the Settings collection and lift the
 * limit again on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Configuration;
using Parser;
using Parser.Parsers;
using Parser.Parsers.Base;
using Parser.Tasks;
using Xunit;

namespace Downloader.Tests
{
    /// <summary>
    /// Runs download tasks as the program does: a TasksManager, a parser, a folder.
    /// </summary>
    public class TaskRun
    {
        /// <summary>
        /// A folder of its own for each run, named from a new GUID in "N" form, so two runs never
        /// share files or a tasks.xml.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "downloads-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Built in the constructor over a ParserManager. It runs the tasks and keeps them in the
        /// tasks file.
        /// </summary>
        public readonly TasksManager Manager;

        /// <summary>
        /// Holds each ProgressChanged state name, then "Error &lt;error&gt;" or "Complete
        /// &lt;path&gt;". The handlers may run on other threads, so every access locks the list.
        /// </summary>
        public readonly List<string> Events = new List<string>();

        /// <summary>
        /// Set by the first Error or Complete event; WaitForEnd blocks on it.
        /// </summary>
        public readonly ManualResetEventSlim Ended = new ManualResetEventSlim();

        /// <summary>
        /// Runs once per process, before the first TaskRun. Where ffmpeg.exe or rtmpdump.exe is
        /// missing from the working directory, it makes a symbolic link to the tool under /usr/bin
        /// with "ln -sf" and waits for it, so it needs a Unix-like host with both tools installed.
        /// </summary>
        static TaskRun()
        {
            foreach (string tool in new[] { "ffmpeg", "rtmpdump" })
            {
                if (!File.Exists(tool + ".exe"))
                {
                    Process.Start("ln", "-sf /usr/bin/" + tool + " " + tool + ".exe").WaitForExit();
                }
            }
        }

        /// <summary>
        /// tasksFile defaults to tasks.xml inside this run's folder. Passing another run's file
        /// lets a new manager load the tasks that run saved.
        /// </summary>
        public TaskRun(string tasksFile = null)
        {
            Directory.CreateDirectory(Dir);
            // Only the cookie adder is given to the ParserManager; its other six arguments are
            // null.
            Manager = new TasksManager(new ParserManager(new AuthenticationManager.CookieAdder(), null, null, null, null, null, null), tasksFile ?? Path.Combine(Dir, "tasks.xml"));
        }

        /// <summary>
        /// Handlers are attached before AddTask, so no event the task raises once it is queued is
        /// missed. Returns the same task, typed, for later Pause or Resume calls.
        /// </summary>
        public T Start<T>(T task) where T : Task
        {
            Watch(task);
            Manager.AddTask(task);
            return task;
        }

        public void Watch(Task task)
        {
            // The state's ToString gives names such as "Converting" or "Pause", which tests look
            // for in Events.
            task.ProgressChanged += (s, e) => { lock (Events) Events.Add(e.State.ToString()); };
            task.Error += (s, e) => { lock (Events) Events.Add("Error " + e.Error); Ended.Set(); };
            task.Complete += (s, e) => { lock (Events) Events.Add("Complete " + e.FilePath); Ended.Set(); };
        }

        /// <summary>
        /// Gives the task up to 60 seconds to raise Error or Complete. It then waits for the
        /// manager's work to finish, so files are done before assertions read them.
        /// </summary>
        public string WaitForEnd()
        {
            Assert.True(Ended.Wait(60000), "the task did not end");
            Manager.WaitForAll();
            // Returns the last recorded entry, which the tests expect to be the ending event.
            lock (Events) return Events.Last();
        }

        /// <summary>
        /// Runs ffmpeg with the given input options into a new temp file whose extension picks the
        /// container, e.g. "mp3" or "m4a". "-v error" keeps its output short, and the bytes are
        /// read once the process exits. The temp file is left in place.
        /// </summary>
        public static byte[] Media(string ffmpegInput, string extension)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "." + extension);
            Process.Start(new ProcessStartInfo("ffmpeg", "-v error " + ffmpegInput + " \"" + path + "\"") { UseShellExecute = false }).WaitForExit();
            return File.ReadAllBytes(path);
        }

        /// <summary>
        /// Gives fixed filler: byte i is i*7 cut to 8 bits, so i = 37 gives 259, kept as 3. Because
        /// 7 is odd, the pattern repeats every 256 bytes, and equal lengths always give equal
        /// arrays, which tests compare against.
        /// </summary>
        public static byte[] Bytes(int length)
        {
            return Enumerable.Range(0, length).Select(i => (byte)(i * 7)).ToArray();
        }

        /// <summary>
        /// Puts a page for RedTubeParser under the given id, puts the video bytes under the cdn
        /// address its script names, and returns the page address.
        /// </summary>
        public static string PutRedTube(string id, byte[] video, string title = "A clip")
        {
            Web.Put("http://www.redtube.com/" + id, "<html><head><title>" + title + " | RedTube</title><meta property=\"og:image\" content=\"https://img.redtube.com/" + id + ".jpg\" /></head>"
                + "<script>var v = \"quality_480p=https%3A%2F%2Fcdn.redtube.com%2F" + id + ".mp4&\";</script></html>");
            Web.Put("https://cdn.redtube.com/" + id + ".mp4", video);
            return "http://www.redtube.com/" + id;
        }
    }

    /// <summary>
    /// Hands a task one link of a shape that no site's page is needed for.
    /// </summary>
    public class LinkParser : ParserBase
    {
        /// <summary>
        /// The one link every ParseUrl call returns. Tests give it separate audio, several parts or
        /// a live flag.
        /// </summary>
        private readonly VideoLink link;

        public LinkParser(VideoLink link) : base(null)
        {
            this.link = link;
        }

        public override ParseResult ParseUrl(ParseConfig parseConfig)
        {
            // The title is always "Linked", so finished files are named Linked plus the extension,
            // e.g. Linked.mp4. The remaining arguments are null, zero or empty strings.
            return new VideoParseResult(null, new List<VideoLink> { link }, GetSource(), "Linked", 0, "", "");
        }

        public override string GetSource()
        {
            return "Test";
        }

        public override ParserId GetParserId()
        {
            return ParserId.Default;
        }
    }

    /// <summary>
    /// Each test puts its content under addresses of its own, e.g. ids 5001 to 5003, so one test's
    /// pages never answer another's requests.
    /// </summary>
    public class TaskTests
    {
        [Fact]
        public void SingleFileIsDownloaded()
        {
            // 300000 filler bytes; the saved file must equal them byte for byte.
            byte[] video = TaskRun.Bytes(300000);
            var run = new TaskRun();
            string url = TaskRun.PutRedTube("5001", video);

            run.Start(new VideoTask(new RedTubeParser(null), new TaskConfig(run.Dir, "mp4"), url, run.Manager, null));

            // The expected path is joined with "/", so this check assumes Unix-style paths.
            Assert.Equal("Complete " + run.Dir + "/A clip.mp4", run.WaitForEnd());
            Assert.Equal(video, File.ReadAllBytes(Path.Combine(run.Dir, "A clip.mp4")));
        }

        [Fact]
        public void TsPartsAreJoinedByteForByte()
        {
            // The video pages come from ParserTests.PutRutubeVideo, and the two .ts parts are put
            // here. The assertion expects the file to be the 1000 bytes followed by the 2000
            // bytes, with nothing remuxed.
            ParserTests.PutRutubeVideo("ts3");
            byte[] one = TaskRun.Bytes(1000), two = TaskRun.Bytes(2000);
            Web.Put("http://river.rutube.ru/hls/ts3/seg-720-1.ts", one);
            Web.Put("http://river.rutube.ru/hls/ts3/seg-720-2.ts", two);
            var run = new TaskRun();

            run.Start(new VideoTask(new RutubeParser(null), new TaskConfig(run.Dir, "mp4"), "http://rutube.ru/video/ts3/", run.Manager, null));

            Assert.Equal("Complete " + run.Dir + "/Clip ts3.mp4", run.WaitForEnd());
            Assert.Equal(one.Concat(two), File.ReadAllBytes(Path.Combine(run.Dir, "Clip ts3.mp4")));
        }

        [Fact]
        public void ConversionToAnotherFormatReportsProgress()
        {
            var run = new TaskRun();
            // The source is a 3-second 64x48 test picture with a 3-second sine tone; -shortest
            // ends the mp4 when its first input ends. Asking for mp3 makes the AudioTask convert
            // it.
            string url = TaskRun.PutRedTube("5002", TaskRun.Media("-f lavfi -i testsrc=d=3:s=64x48 -f lavfi -i sine=d=3 -shortest", "mp4"), "Converted");

            run.Start(new AudioTask(new RedTubeParser(null), new TaskConfig(run.Dir, "mp3"), url, run.Manager, null));

            Assert.Equal("Complete " + run.Dir + "/Converted.mp3", run.WaitForEnd());
            // "Converting" must be among the recorded states, so the conversion stage reported
            // progress.
            Assert.Contains("Converting", run.Events);
            var file = TagLib.File.Create(Path.Combine(run.Dir, "Converted.mp3"));
            // The mp3 must last about the source's 3 seconds; the range 2.5 to 4.5 allows for
            // encoder padding.
            Assert.InRange(file.Properties.Duration.TotalSeconds, 2.5, 4.5);
        }

        [Fact]
        public void AnAddressThatIsGoneIsAParseError()
        {
            var run = new TaskRun();

            // Nothing is put under id 9404, so the page request fails and the task must end with
            // ParseError.
            run.Start(new VideoTask(new RedTubeParser(null), new TaskConfig(run.Dir, "mp4"), "http://www.redtube.com/9404", run.Manager, null));

            Assert.Equal("Error ParseError", run.WaitForEnd());
        }

        [Fact]
        public void AFolderThatCantBeWrittenIsAccessDenied()
        {
            var run = new TaskRun();
            string url = TaskRun.PutRedTube("5003", TaskRun.Bytes(1000));

            // The "missing" subfolder is never created, and the task must report AccessDenied
            // rather than create it.
            run.Start(new VideoTask(new RedTubeParser(null), new TaskConfig(run.Dir + "/missing", "mp4"), url, run.Manager, null));

            Assert.Equal("Error AccessDenied", run.WaitForEnd());
        }
    
        [Fact]
        public void HlsPartsAreJoinedByFfmpegAndTheMp3IsTagged()
        {
            // Two one-second mp3 segments, the second at 880 Hz. Joined, they must last about two
            // seconds, which the 1.5 to 2.5 range below checks.
            PutSoundCloudScriptsAndHls("88", new[] { TaskRun.Media("-f lavfi -i sine=d=1", "mp3"), TaskRun.Media("-f lavfi -i sine=f=880:d=1", "mp3") });
            // The artwork address the resolve response names; its 500 bytes must end up as the
            // only embedded picture.
            Web.Put("https://i1.sndcdn.com/88.jpg", TaskRun.Bytes(500));
            var run = new TaskRun();

            run.Start(new AudioTask(new SoundCloudParser(null), new TaskConfig(run.Dir, "mp3"), "https://soundcloud.com/artist/song88", run.Manager, null));

            // The track title "Artist - Song" gives the file name and, split at " - ", the title
            // and performer tags checked below.
            Assert.Equal("Complete " + run.Dir + "/Artist - Song.mp3", run.WaitForEnd());
            var file = TagLib.File.Create(Path.Combine(run.Dir, "Artist - Song.mp3"));
            Assert.InRange(file.Properties.Duration.TotalSeconds, 1.5, 2.5);
            Assert.Equal("Song", file.Tag.Title);
            Assert.Equal(new[] { "Artist" }, file.Tag.Performers);
            Assert.Equal(TaskRun.Bytes(500), file.Tag.Pictures.Single().Data.Data);
        }

        [Fact]
        public void FinishedAudioTaskIsExportedToTheItunesLibrary()
        {
            PutSoundCloudScriptsAndHls("89", new[] { TaskRun.Media("-f lavfi -i sine=d=1", "mp3") });
            var run = new TaskRun();
            var task = run.Start(new AudioTask(new SoundCloudParser(null), new TaskConfig(run.Dir, "mp3"), "https://soundcloud.com/artist/song89", run.Manager, null));
            run.WaitForEnd();

            // Runs after the task has ended. The assertion expects a line in "iTunes Library.txt"
            // in the working directory holding the result path, title and artist, separated by
            // tabs.
            new ItunesExporterThread(task).ExportToItunes();

            Assert.Contains(task.ResultFilePath + "\tSong\tArtist", File.ReadAllLines("iTunes Library.txt"));
        }

        [Fact]
        public void LocalFileIsCopiedAndConverted()
        {
            // A one-second wav in the temp folder, named by a new GUID; GetParser picks the parser
            // for a local path.
            string local = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav");
            File.WriteAllBytes(local, TaskRun.Media("-f lavfi -i sine=d=1", "wav"));
            var run = new TaskRun();

            run.Start(new AudioTask(run.Manager.GetParser(local), new TaskConfig(run.Dir, "mp3"), local, run.Manager, null));

            // The result is named after the source file with .mp3 and lands in the run folder. The
            // source must still exist afterwards, so the task copies it rather than moving it.
            Assert.Equal("Complete " + run.Dir + "/" + Path.GetFileNameWithoutExtension(local) + ".mp3", run.WaitForEnd());
            Assert.True(File.Exists(local));
        }

        /// <summary>
        /// Puts every address a SoundCloud download walks, under the given id: the track page
        /// naming the app script and the HLS media address, the script holding a client_id, the
        /// resolve response with title, duration and artwork, the media response giving the
        /// playlist address, the playlist, and one file per segment.
        /// </summary>
        private static void PutSoundCloudScriptsAndHls(string id, byte[][] segments)
        {
            // Shared by all tests. Its client_id must match the one appended to the resolve and
            // media addresses below.
            Web.Put("https://a-v2.sndcdn.com/assets/app-2.js", "fetch(\"/x?client_id=Tok3n&y\")");
            string media = "https://api-v2.soundcloud.com/media/soundcloud:tracks:" + id + "/h/stream/hls";
            Web.Put("https://soundcloud.com/artist/song" + id, "<html><script crossorigin src=\"https://a-v2.sndcdn.com/assets/app-2.js\"></script>"
                + "<script>[{\"transcodings\":[{\"url\":\"" + media + "\"}]}]</script></html>");
            // The key carries the track page address percent-encoded in lowercase hex, e.g. %3a
            // for ":", and the parser's request has to match it exactly.
            Web.Put("https://api-v2.soundcloud.com/resolve?url=https%3a%2f%2fsoundcloud.com%2fartist%2fsong" + id + "&client_id=Tok3n",
                "{\"artwork_url\":\"https://i1.sndcdn.com/" + id + ".jpg\",\"duration\":2000,\"id\":" + id + ",\"title\":\"Artist - Song\"}");
            Web.Put(media + "?client_id=Tok3n", "{\"url\":\"https://cf-hls-media.sndcdn.com/playlist/" + id + ".m3u8\"}");
            string playlist = "#EXTM3U\n";
            // Segment i goes under media/i/<id>.mp3 with one "#EXTINF:1," entry, so two segments
            // are listed as media/0 then media/1.
            for (int i = 0; i < segments.Length; i++)
            {
                Web.Put("https://cf-hls-media.sndcdn.com/media/" + i + "/" + id + ".mp3", segments[i]);
                playlist += "#EXTINF:1,\nhttps://cf-hls-media.sndcdn.com/media/" + i + "/" + id + ".mp3\n";
            }
            Web.Put("https://cf-hls-media.sndcdn.com/playlist/" + id + ".m3u8", playlist);
        }

        /// <summary>
        /// The audio is put either before the task starts or only once its size probe has failed.
        /// </summary>
        [Theory]
        [InlineData("a.m4a", false)]
        [InlineData("late.m4a", true)]
        public void VideoOnlyLinkIsMuxedWithItsAudio(string audioName, bool putOnceParsed)
        {
            // A two-second video with no audio stream; the link's Audio points at the separate m4a
            // track.
            Web.Put("https://media.example.com/v.mp4", TaskRun.Media("-f lavfi -i testsrc=d=2:s=64x48", "mp4"));
            byte[] audio = TaskRun.Media("-f lavfi -i sine=d=2", "m4a");
            string audioUrl = "https://media.example.com/" + audioName;
            var link = new VideoLink("https://media.example.com/v.mp4", new FormatInfo("mp4", 48, -1, false, false))
            {
                Audio = new VideoLink(audioUrl, new FormatInfo("m4a", 0, 128, false, false))
            };
            var run = new TaskRun();
            var task = new VideoTask(new LinkParser(link), new TaskConfig(run.Dir, "mp4"), "https://media.example.com/muxed", run.Manager, null);
            // With putOnceParsed, the audio address is empty until ParseFinished fires, so an
            // early probe of it fails and the task must still fetch it later. Otherwise the audio
            // is there from the start.
            if (putOnceParsed)
            {
                task.ParseFinished += (s, e) => Web.Put(audioUrl, audio);
            }
            else
            {
                Web.Put(audioUrl, audio);
            }

            run.Start(task);

            Assert.Equal("Complete " + run.Dir + "/Linked.mp4", run.WaitForEnd());
            var file = TagLib.File.Create(Path.Combine(run.Dir, "Linked.mp4"));
            // Both stream kinds must be present, so video and audio were muxed into one file.
            Assert.Equal(TagLib.MediaTypes.Video | TagLib.MediaTypes.Audio, file.Properties.MediaTypes);
        }

        /// <summary>
        /// Segment addresses with a sequence number part and without one.
        /// </summary>
        [Theory]
        [InlineData("live", "sq/0/seg.ts", "sq/1/seg.ts")]
        [InlineData("plain", "plain/a.ts", "plain/b.ts")]
        public void LiveM3u8SegmentsAreFetched(string name, string first, string second)
        {
            // Parts of 3000 and 5000 bytes. The "live" case uses sq/<n>/ paths with a sequence
            // number; the "plain" case uses names without one.
            byte[] one = TaskRun.Bytes(3000), two = TaskRun.Bytes(5000);
            Web.Put("https://live.example.com/" + first, one);
            Web.Put("https://live.example.com/" + second, two);
            Web.Put("https://live.example.com/" + name + "/index.m3u8", "#EXTM3U\n#EXTINF:1,\nhttps://live.example.com/" + first + "\n#EXTINF:1,\nhttps://live.example.com/" + second + "\n");
            var run = new TaskRun();

            // IsLive sends the task down its live path. The result must be the segments joined in
            // playlist order.
            run.Start(new VideoTask(new LinkParser(new VideoLink("https://live.example.com/" + name + "/index.m3u8", new FormatInfo("mp4", 360, 128, false, false)) { IsLive = true }),
                new TaskConfig(run.Dir, "mp4"), "https://live.example.com/live", run.Manager, null));

            Assert.Equal("Complete " + run.Dir + "/Linked.mp4", run.WaitForEnd());
            Assert.Equal(one.Concat(two), File.ReadAllBytes(Path.Combine(run.Dir, "Linked.mp4")));
        }

        /// <summary>
        /// Video parts joined by ffmpeg's concat, and a video muxed with its audio, where ffmpeg
        /// can't read the downloaded files.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FailedFfmpegMergeIsAConversionErrorThatKeepsTheDownloadedFiles(bool withAudio)
        {
            // Filler bytes are not a media container, so ffmpeg cannot read them.
            Web.Put("https://media.example.com/bad-1.mp4", TaskRun.Bytes(3000));
            Web.Put("https://media.example.com/bad-2.mp4", TaskRun.Bytes(2000));
            // With audio, this is a video link whose Audio is the second file. Without audio, it
            // is one link of two parts for ffmpeg's concat.
            var link = withAudio
                ? new VideoLink("https://media.example.com/bad-1.mp4", new FormatInfo("mp4", 48, -1, false, false)) { Audio = new VideoLink("https://media.example.com/bad-2.mp4", new FormatInfo("m4a", 0, 128, false, false)) }
                : new VideoLink(new List<string> { "https://media.example.com/bad-1.mp4", "https://media.example.com/bad-2.mp4" }, new FormatInfo("mp4", 48, 128, false, false));
            var run = new TaskRun();

            run.Start(new VideoTask(new LinkParser(link), new TaskConfig(run.Dir, "mp4"), "https://media.example.com/bad", run.Manager, null));

            Assert.Equal("Error ConversionError", run.WaitForEnd());
            // "*.m*" matches both .mp4 and .m4a parts. The sorted sizes 2000 and 3000 show both
            // downloads stayed after the failed merge.
            Assert.Equal(new long[] { 2000, 3000 }, Directory.GetFiles(run.Dir, "*.m*").Select(file => new FileInfo(file).Length).OrderBy(length => length));
        }

        [Fact]
        public void TweetWithoutAVideoGivesItsPictureAsAJpg()
        {
            byte[] picture = TaskRun.Bytes(3000);
            Web.Put("https://pbs.twimg.com/media/Pic7.jpg", picture);
            const string url = "https://twitter.com/someone/status/7";
            // The page holds only an og:image. The task must still save that picture under its own
            // name, Pic7.jpg, though the config asks for mp4.
            Web.Put(url, "<meta property=\"og:image\" content=\"https://pbs.twimg.com/media/Pic7.jpg\">");
            var run = new TaskRun();

            run.Start(new VideoTask(run.Manager.GetParser(url), new TaskConfig(run.Dir, "mp4"), url, run.Manager, null));

            Assert.Equal("Complete " + run.Dir + "/Pic7.jpg", run.WaitForEnd());
            Assert.Equal(picture, File.ReadAllBytes(run.Dir + "/Pic7.jpg"));
        }

        [Fact]
        public void InstagramPostsPicturesAreKeptAsFilesOfTheirOwn()
        {
            Web.Put("https://pics.example.net/a.jpg", TaskRun.Bytes(1000));
            Web.Put("https://pics.example.net/b.jpg", TaskRun.Bytes(2000));
            const string url = "https://www.instagram.com/p/Pair/?img_index=1";
            // Two og:image tags, each kept as its own file named from og:title plus a number
            // counted from 1. Complete reports the first file.
            Web.Put(url, "<meta property=\"og:title\" content=\"Pair\"><meta property=\"og:image\" content=\"https://pics.example.net/a.jpg\">"
                + "<meta property=\"og:image\" content=\"https://pics.example.net/b.jpg\">");
            var run = new TaskRun();

            run.Start(new VideoTask(run.Manager.GetParser(url), new TaskConfig(run.Dir, "mp4"), url, run.Manager, null));

            Assert.Equal("Complete " + run.Dir + "/Pair 1.jpg", run.WaitForEnd());
            // Sizes 1000 and 2000 show that "Pair 1" and "Pair 2" follow the tags' order.
            Assert.Equal(new long[] { 1000, 2000 }, new[] { "/Pair 1.jpg", "/Pair 2.jpg" }.Select(name => new FileInfo(run.Dir + name).Length));
        }

        [Fact]
        public void PagesRtmpAddressIsHandedToRtmpdump()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            int port = ((IPEndPoint)server.LocalEndpoint).Port;
            // Accepts one connection in the background and returns the first byte the client
            // sends, or -1 if the stream ends first.
            var firstByte = System.Threading.Tasks.Task.Run(() =>
            {
                using (var client = server.AcceptTcpClient())
                {
                    return client.GetStream().ReadByte();
                }
            });
            var run = new TaskRun();
            const string url = "http://stream.example.org/show";
            // The page's video src is an rtmp address on the local listener.
            Web.Put(url, "<title>Show</title><video src=\"rtmp://127.0.0.1:" + port + "/app/stream\"></video>");

            run.Start(new VideoTask(run.Manager.GetParser(url), new TaskConfig(run.Dir, "flv"), url, run.Manager, null));

            // The task is expected to end with ParseError. Only then is the listener stopped and
            // its byte checked.
            Assert.Equal("Error ParseError", run.WaitForEnd());
            server.Stop();
            // 3 is the RTMP handshake's version byte, so rtmpdump connected to the address taken
            // from the page.
            Assert.Equal(3, firstByte.Result);
        }
    }

    /// <summary>
    /// Downloads under a speed limit of 100 KB a second, which each test ends.
    /// </summary>
    [Collection("Settings")]
    public class ThrottledTaskTests : IDisposable
    {
        /// <summary>
        /// Sets the limit to 100 before the run and task exist, so the download starts under it.
        /// The task is handed back through out for Pause and Resume.
        /// </summary>
        private static TaskRun StartThrottled(string id, byte[] video, out Task task)
        {
            ConfigurationManager.Instance.SpeedLimit = 100;
            var run = new TaskRun();
            task = run.Start(new VideoTask(new RedTubeParser(null), new TaskConfig(run.Dir, "mp4"), TaskRun.PutRedTube(id, video), run.Manager, null));
            return run;
        }

        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards, so every test ends
        /// with the limit lifted, even after a failed assertion.
        /// </summary>
        public void Dispose()
        {
            ConfigurationManager.Instance.SpeedLimit = 0;
        }

        [Fact]
        public void SpeedLimitHolds()
        {
            var watch = Stopwatch.StartNew();
            Task task;
            var run = StartThrottled("6001", TaskRun.Bytes(600 * 1024), out task);

            // A second takes at most the limit and one more 50 KB read, so 600 KB span at least
            // four seconds' windows: two whole ones.
            Assert.StartsWith("Complete", run.WaitForEnd());
            Assert.InRange(watch.Elapsed.TotalSeconds, 2.0, 15);
        }

        /// <summary>
        /// Polls every 20 ms until the file exists with at least one byte, pauses the task, and
        /// waits for the manager. At 100 KB a second, 400 KB takes about four seconds, so the file
        /// must hold between 1 byte and 399 KB, less than the whole. The limit is then lifted so
        /// the rest downloads quickly.
        /// </summary>
        private static void PauseMidway(TaskRun run, Task task)
        {
            string path = Path.Combine(run.Dir, "A clip.mp4");
            while (!File.Exists(path) || new FileInfo(path).Length == 0)
            {
                Thread.Sleep(20);
            }
            task.Pause(false);
            run.Manager.WaitForAll();
            Assert.InRange(new FileInfo(path).Length, 1, 399 * 1024);
            ConfigurationManager.Instance.SpeedLimit = 0;
        }

        [Fact]
        public void PausedTaskResumesAndFinishes()
        {
            byte[] video = TaskRun.Bytes(400 * 1024);
            Task task;
            var run = StartThrottled("6002", video, out task);
            PauseMidway(run, task);
            // The last state recorded must be Pause.
            Assert.Equal("Pause", run.Events.Last());

            task.Resume();

            Assert.StartsWith("Complete", run.WaitForEnd());
            // The finished file must equal the whole video byte for byte after the pause and
            // resume.
            Assert.Equal(video, File.ReadAllBytes(Path.Combine(run.Dir, "A clip.mp4")));
        }

        [Fact]
        public void SavedTaskIsRestoredByANewManagerAndFinished()
        {
            byte[] video = TaskRun.Bytes(400 * 1024);
            Task task;
            var run = StartThrottled("6003", video, out task);
            PauseMidway(run, task);

            // A second TaskRun whose manager reads the first run's tasks.xml; exactly one task
            // must come back from it.
            var restored = new TaskRun(Path.Combine(run.Dir, "tasks.xml"));
            var again = Assert.Single(restored.Manager.Tasks);
            // Watch comes before AddTaskToQueue, so the restored task's events reach this run's
            // list and its Ended.
            restored.Watch(again);
            restored.Manager.AddTaskToQueue(again);

            // The file still lands in the first run's folder, taken from the saved task's
            // configuration.
            Assert.Equal("Complete " + run.Dir + "/A clip.mp4", restored.WaitForEnd());
            Assert.Equal(video, File.ReadAllBytes(Path.Combine(run.Dir, "A clip.mp4")));
        }
    }
}
