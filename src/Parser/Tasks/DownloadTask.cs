/*
 * Downloads the media chosen from a parse result into local files, then merges and converts them
 * with external ffmpeg into one file. After parsing, a link is chosen and InitDownloadFiles lays
 * out m_Files as video parts followed by audio parts. DownloadVideo then either copies a local
 * file, runs rtmpdump, or streams HTTP ranges. The HTTP path keeps one running byte count,
 * bytesDownloaded, which ReadPosition maps back to a file and an offset, so a paused or restored
 * task resumes where it stopped. Mux then joins the parts, pairs video with audio and converts
 * when needed, while GetData and the XML constructor carry the file list between runs.
 */
using Configuration;
using Core;
using Newtonsoft.Json;
using Parser.Parsers;
using Parser.Parsers.Base;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace Parser.Tasks
{
    /// <summary>
    /// Subclasses must supply the ffmpeg conversion arguments. The link selection here accepts
    /// nothing but a lone jpg or gif link, so video formats depend on an override of
    /// FindBestVideoLinkAccordingToConfiguration.
    /// </summary>
    public abstract class DownloadTask : Task
    {
        /// <summary>
        /// Image formats. Several URLs of these formats are kept as separate files instead of being
        /// merged, and a single link of one of them is accepted by the base link selection with no
        /// conversion.
        /// </summary>
        private string[] NoMergeFormats = new string[] { "jpg", "gif" };

        /// <summary>
        /// Static, so it is shared by every task. Download failures append diagnostic text here,
        /// while merge or convert failures and a failed cast in VidParseResult overwrite it;
        /// nothing in this class clears it.
        /// </summary>
        public static string extraData = "";

        /// <summary>
        /// Static counters shared by all tasks: how many times UpdateProgress raised a progress
        /// event, and how many times it held one back because the percentage moved too little.
        /// </summary>
        public static int ProgressUpdates = 0;
        public static int ProgressSkips = 0;

        private object rateLimitObject = new object();

        /// <summary>
        /// Time of the last playlist fetch. UpdateM3U8Links uses it to keep refetches at least 8.5
        /// seconds apart; MinValue means the first fetch never waits.
        /// </summary>
        private DateTime lastImageFromTimedLink = DateTime.MinValue;

        /// <summary>
        /// Value of bytesDownloaded when the last speed sample was taken, so each sample counts
        /// only the bytes read since then.
        /// </summary>
        private long lastBytesDownloaded;

        /// <summary>
        /// Bytes written so far across all entries of m_Files, taken in list order. It is the
        /// single resume position: ReadPosition turns it into a file index and an offset, and the
        /// download loop stops once it reaches TotalFilesSize.
        /// </summary>
        private long bytesDownloaded;

        /// <summary>
        /// Ordered list of output parts: video parts first, then audio parts. The order matters to
        /// ReadPosition and to the merge steps, which read the video from the first entry and the
        /// audio from the last.
        /// </summary>
        protected List<DownloadFile> m_Files;

        /// <summary>
        /// Path that ffmpeg writes the converted file to. A task deleted while still converting
        /// removes this file as well.
        /// </summary>
        private string OutputAudioFile = "";

        /// <summary>
        /// Offset and scale that place the percentage of the current ffmpeg step inside the overall
        /// conversion progress. CalcConvertingProgressParams sets both values.
        /// </summary>
        private double PrevPerc = 100.0;

        private double PrevPercMod = 100.0;

        /// <summary>
        /// Link chosen by FindBestVideoLinkAccordingToConfiguration. It stays null until Parse
        /// succeeds and can be replaced mid-download when a source is parsed again.
        /// </summary>
        private VideoLink DownloadLink;

        /// <summary>
        /// Created anew on each RunDownloadTask call; it measures the time between speed samples.
        /// </summary>
        private Stopwatch Stp;

        /// <summary>
        /// Media length in seconds, the denominator of the ffmpeg progress. When it is zero,
        /// GetPercentage reads it from ffmpeg's Duration line.
        /// </summary>
        private double vidLength;

        /// <summary>
        /// Set once the merge steps succeed. From then on DeleteFiles leaves the files of m_Files
        /// on disk.
        /// </summary>
        private bool isMuxingCompleted;

        /// <summary>
        /// When set, a plain pause aborts this thread and clears the field.
        /// </summary>
        private Thread downloadThread;

        /// <summary>
        /// Set only while rtmpdump runs. Pause checks it to choose the kill path over the plain
        /// pause path.
        /// </summary>
        private Process rtmpProcess;

        /// <summary>
        /// The ffmpeg process most recently started for merging or converting. A forced pause
        /// during conversion kills it.
        /// </summary>
        private Process convertProcess;

        /// <summary>
        /// Returns the ffmpeg argument string that converts originalFile into convertedFilePath.
        /// ConvertToOtherFormatIfNeeded calls it with the first file and OutputAudioFile.
        /// </summary>
        public abstract string GetConversionParams(string originalFile, string convertedFilePath);

        /// <summary>
        /// Casts the base ParseResult. A null result casts to null. If the result is some other
        /// type, the task URL is stored in extraData before the exception is thrown again.
        /// </summary>
        internal VideoParseResult VidParseResult
        {
            get
            {
                try
                {
                    return (VideoParseResult)ParseResult;
                }
                catch (Exception ex)
                {
                    extraData = m_Url;
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Set just before Pause kills an external process. The ffmpeg wait loops check it so that
        /// they return false without reading an exit code, and each check clears it again, as does
        /// the paused branch of RunDownloadTask.
        /// </summary>
        private bool pauseForced;

        /// <summary>
        /// Recent speed samples as (bytes read, milliseconds taken). addSpeedItem keeps at most
        /// three of them.
        /// </summary>
        private List<KeyValuePair<long, long>> lastSpeedItems = new List<KeyValuePair<long, long>>();

        /// <summary>
        /// Download speed in kilobytes per second, averaged over the kept samples.
        /// </summary>
        private double speed;

        public double Speed
        {
            get
            {
                return speed;
            }
        }

        /// <summary>
        /// Sums the sizes of every entry, estimates included. DownloadVideoRegular loops until
        /// bytesDownloaded reaches this value, so a placeholder size that is too small or too large
        /// changes when the download stops.
        /// </summary>
        public long TotalFilesSize
        {
            get
            {
                long total = 0;
                var count = this.m_Files.Count;
                for (int i = count - 1; i >= 0; i--)
                {
                    total += m_Files[i].FileSize;
                }
                return total;
            }
        }

        public override int Length
        {
            get
            {
                // The getter throws when the parse result is not a VideoParseResult; with no parse
                // result at all, Length is 0.
                if (VidParseResult != null)
                {
                    return VidParseResult.Length;
                }

                return 0;
            }
        }

        /// <summary>
        /// A new task starts with an empty file list; Parse fills it once a link is chosen.
        /// </summary>
        public DownloadTask(ParserBase parser, TaskConfig config, string url, TasksManager tasksManager, String referrer)
            : base(parser, config, url, tasksManager, referrer)
        {
            m_Files = new List<DownloadFile>();
        }

        /// <summary>
        /// Rebuilds a task from the XML written by GetData: the parse result, the file list, both
        /// merge flags, and a resume position taken from the files already on disk.
        /// </summary>
        public DownloadTask(XmlElement t, ParserBase parser, TasksManager tasksManager)
            : base(t, parser, tasksManager)
        {
            if (t.GetElementsByTagName("ParseResult").Count > 0)
            {
                ParseResult = new VideoParseResult((XmlElement)t.GetElementsByTagName("ParseResult")[0]);
            }

            var dFiles = t.GetElementsByTagName("DownloadFiles");
            m_Files = new List<DownloadFile>();

            if (dFiles.Count > 0)
            {
                foreach (XmlNode f in ((XmlElement)dFiles[0]).ChildNodes)
                {
                    m_Files.Add(new DownloadFile((XmlElement)f));
                }
            }

            // When this element is absent, exactly two files are taken to mean one video file and
            // one audio file that must be muxed.
            var IsMergingVideoAndAudioNeededList = t.GetElementsByTagName("IsMergingVideoAndAudioNeeded");
            if (IsMergingVideoAndAudioNeededList.Count > 0)
            {
                m_IsMergingVideoAndAudioNeeded = Boolean.Parse(IsMergingVideoAndAudioNeededList[0].InnerText);
            }
            else
            {
                m_IsMergingVideoAndAudioNeeded = (m_Files.Count == 2);
            }

            // The element holds either a bool or an enum name. True maps to FFMpegMerge and false
            // to NoNeed; any other text goes to Enum.Parse, which throws on an unknown name.
            var IsMergingVideoFilesNeededList = t.GetElementsByTagName("IsMergingVideoFilesNeeded");
            if (IsMergingVideoFilesNeededList.Count > 0)
            {
                Boolean isMergingVideoFilesNeededBool;
                if (Boolean.TryParse(IsMergingVideoFilesNeededList[0].InnerText, out isMergingVideoFilesNeededBool))
                {
                    if (isMergingVideoFilesNeededBool)
                    {
                        m_IsMergingVideoFilesNeeded = IsMergingVideoFilesNeeded.FFMpegMerge;
                    }
                    else
                    {
                        m_IsMergingVideoFilesNeeded = IsMergingVideoFilesNeeded.NoNeed;
                    }
                }
                else
                {
                    m_IsMergingVideoFilesNeeded = (IsMergingVideoFilesNeeded)Enum.Parse(typeof(IsMergingVideoFilesNeeded), IsMergingVideoFilesNeededList[0].InnerText);
                }
            }
            else
            {
                // With no element present, more than two files whose first entry isn't a .jpg are
                // merged with ffmpeg. For example, three .mp4 parts give FFMpegMerge, while three
                // .jpg files or a two-file list give NoNeed.
                if (m_Files.Count > 2 && !m_Files[0].DownloadFilePath.ToLower().EndsWith(".jpg"))
                {
                    m_IsMergingVideoFilesNeeded = IsMergingVideoFilesNeeded.FFMpegMerge;
                }
                else
                {
                    m_IsMergingVideoFilesNeeded = IsMergingVideoFilesNeeded.NoNeed;
                }
            }

            // The resume position is the total length of the files that already exist. For
            // example, 4 MB and 1 MB on disk make bytesDownloaded 5 MB, so the next request
            // continues at that point. Both counters get the same value, so the first speed sample
            // counts only new bytes.
            long size = 0;
            foreach (DownloadFile f in m_Files)
            {
                FileInfo file = new FileInfo(f.DownloadFilePath);
                if (file.Exists)
                {
                    size += file.Length;
                }
            }

            this.bytesDownloaded = size;
            this.lastBytesDownloaded = size;
        }

        /// <summary>
        /// Writes the elements that the XML constructor reads back. Any new field that must survive
        /// a restart needs to be written here and read there.
        /// </summary>
        public override XmlElement GetData(XmlDocument doc)
        {
            var res = base.GetData(doc);

            XmlElement filesEl = doc.CreateElement("DownloadFiles");
            for (int i = 0; i < m_Files.Count; i++)
            {
                filesEl.AppendChild(m_Files[i].GetData(doc));
            }

            res.AppendChild(filesEl);

            var IsMergingVideoAndAudioNeededEl = doc.CreateElement("IsMergingVideoAndAudioNeeded");
            IsMergingVideoAndAudioNeededEl.InnerText = m_IsMergingVideoAndAudioNeeded.ToString();
            res.AppendChild(IsMergingVideoAndAudioNeededEl);

            var IsMergingVideoFilesNeededEl = doc.CreateElement("IsMergingVideoFilesNeeded");
            IsMergingVideoFilesNeededEl.InnerText = m_IsMergingVideoFilesNeeded.ToString();
            res.AppendChild(IsMergingVideoFilesNeededEl);

            return res;
        }

        /// <summary>
        /// The task is parsed only while it is waiting and has no successful parse. A restored or
        /// resumed task that parsed earlier goes straight to the download.
        /// </summary>
        protected override void RunTask()
        {
            if (m_TaskStatus == TaskStatus.Waiting && !m_ParseCompletedSucessfully)
            {
                base.RunTask();
            }

            if (m_ParseCompletedSucessfully)
            {
                RunDownloadTask();
            }
        }

        /// <summary>
        /// After the base parse, picks a link and lays out the files. Files restored from XML are
        /// kept only when their count still equals the number of video and audio URLs; otherwise
        /// they are deleted, re-created and the byte count is reset.
        /// </summary>
        protected override bool Parse()
        {
            if (!base.Parse())
            {
                return false;
            }

            if (VidParseResult.VideoLinks != null && VidParseResult.VideoLinks.Count != 0)
            {
                DownloadLink = FindBestVideoLinkAccordingToConfiguration();

                if (DownloadLink == null)
                {
                    m_TaskStatus = TaskStatus.Failed;
                    OnError(new TaskErrorEventArgs(TaskErrors.ParseError));

                    return false;
                }

                if (m_Files.Count == 0)
                {
                    InitDownloadFiles();
                }
                else
                {
                    // For example, one video URL plus an audio link with two URLs needs three
                    // files. A restored list of two files is then discarded and the download
                    // starts over.
                    int AudioUrlsCount = 0;

                    if (DownloadLink.Audio != null)
                    {
                        AudioUrlsCount = DownloadLink.Audio.Url.Count;
                    }

                    if (AudioUrlsCount + DownloadLink.Url.Count != m_Files.Count)
                    {
                        DeleteFiles();
                        InitDownloadFiles();

                        bytesDownloaded = 0;
                    }
                }

                OnParseFinished(new ParsedFinishEventArgs(ParseResult, VidParseResult.Length, m_Config.Format));
                return true;
            }

            m_TaskStatus = TaskStatus.Failed;
            OnError(new TaskErrorEventArgs(TaskErrors.ParseError));

            return false;
        }

        /// <summary>
        /// Builds one entry per video URL followed by one entry per audio URL, and chooses how
        /// parts will later be joined.
        /// </summary>
        private void InitDownloadFiles()
        {
            m_Files.Clear();

            // Files that will be merged or converted get random numeric names, because
            // GetAvailableFileName uses the title only for a final, unconverted file.
            bool isConverted = m_ConversionNeeded || DownloadLink.Audio != null || DownloadLink.Url.Count > 1;

            // Several non-image URLs must be joined. Non-live .ts segments, or links flagged
            // BinaryMerge, are concatenated byte by byte; other multi-part or live links use
            // ffmpeg concat. A single URL or an image format needs no merge.
            if (DownloadLink.Url.Count > 1 && !NoMergeFormats.Contains(DownloadLink.FormatInfo.Format))
            {
                if (!DownloadLink.IsLive && (DownloadLink.Url[0].Contains(".ts") || DownloadLink.BinaryMerge))
                {
                    m_IsMergingVideoFilesNeeded = IsMergingVideoFilesNeeded.BinaryMerge;
                }
                else
                {
                    m_IsMergingVideoFilesNeeded = IsMergingVideoFilesNeeded.FFMpegMerge;
                }
            }
            else
            {
                m_IsMergingVideoFilesNeeded = IsMergingVideoFilesNeeded.NoNeed;
            }

            for (int i = 0; i < DownloadLink.Url.Count; i++)
            {
                long size = 0;
                bool isFileSizeReal = false;

                // The first part keeps size 0 and an estimated flag, so ReadPosition downloads it
                // first and UpdateFilesParameters stores its real size from the response. Later
                // parts request their size when there are fewer than ten URLs, with -1 clamped to
                // 0; with ten or more, each gets a 100,000-byte placeholder and no request is
                // made.
                if (i > 0)
                {
                    if (DownloadLink.Url.Count < 10)
                    {
                        size = Math.Max(GetFileSize(DownloadLink.Url[i], DownloadLink.Referer), 0);
                        isFileSizeReal = size > 0;
                    }
                    else
                    {
                        size = 100 * 1000;
                    }
                }

                string fileName = null;

                // A per-part name from the link overrides both the random name and the title name
                // for that part.
                if (DownloadLink.ImageNames != null && DownloadLink.ImageNames.Count > i && !string.IsNullOrEmpty(DownloadLink.ImageNames[i]))
                {
                    fileName = DownloadLink.ImageNames[i];
                }

                m_Files.Add(new DownloadFile(size, GetAvailableFileName(isConverted, DownloadLink.FormatInfo.Format, fileName), isFileSizeReal, true));
            }

            // Audio sizes: the first URL is requested with the audio referer and the second
            // without one. Later URLs copy the second size when the first audio file is metadata,
            // or the first size otherwise. Only the first two count as real. For four URLs with
            // metadata first, sizes are [m, s, s, s] and the real flags are [true, true, false,
            // false].
            if (DownloadLink.Audio != null)
            {
                m_IsMergingVideoAndAudioNeeded = true;

                long defSize = 0;
                long defAudioSize = 0;

                for (int i = 0; i < DownloadLink.Audio.Url.Count; i++)
                {
                    var url = DownloadLink.Audio.Url[i];
                    long size;

                    if (i == 0)
                    {
                        size = GetFileSize(url, DownloadLink.Audio.Referer);
                        defSize = size;
                    }
                    else if (i == 1)
                    {
                        size = GetFileSize(url);
                        defAudioSize = size;
                    }
                    else if (DownloadLink.Audio.IsFirstFileIsMetaDataFile)
                    {
                        size = defAudioSize;
                    }
                    else
                    {
                        size = defSize;
                    }

                    // A failed size request gives -1. It becomes a 10000-byte placeholder so the
                    // part still occupies a slot in ReadPosition.
                    if (size == -1)
                    {
                        size = 10000; // dummy
                    }

                    m_Files.Add(new DownloadFile(size, GetAvailableFileName(isConverted, DownloadLink.Audio.FormatInfo.Format), (i < 2), false));
                }
            }
        }

        /// <summary>
        /// A non-forced pause does nothing while converting or while rtmpdump runs. A forced pause
        /// kills the external process and aborts the task thread. In every other case the pause
        /// aborts the download thread if one is set and marks the task paused, which the HTTP read
        /// loop polls.
        /// </summary>
        public override void Pause(bool forcePause)
        {
            if (m_Paused)
            {
                return;
            }

            if (m_TaskStatus == TaskStatus.Converting)
            {
                if (forcePause)
                {
                    if (convertProcess != null)
                    {
                        // Set before the kill so that code still waiting on the process treats the
                        // exit as a pause and not as a failure.
                        pauseForced = true;

                        try
                        {
                            convertProcess.Kill();
                        }
                        catch { }

                        m_TaskThread.Abort();
                        base.Pause(forcePause);
                    }
                }
            }
            else
            {
                if (rtmpProcess != null)
                {
                    if (forcePause)
                    {
                        pauseForced = true;

                        try
                        {
                            rtmpProcess.Kill();
                        }
                        catch { }

                        m_TaskThread.Abort();
                        base.Pause(forcePause);
                    }
                }
                else
                {
                    if (downloadThread != null)
                    {
                        downloadThread.Abort();
                        downloadThread = null;
                    }

                    base.Pause(forcePause);
                }
            }
        }

        /// <summary>
        /// Puts a paused task back into the manager queue. The next run continues from
        /// bytesDownloaded instead of starting over.
        /// </summary>
        public override void Resume()
        {
            if (m_Paused)
            {
                m_IsInQueue = true;
                m_Paused = false;

                FireResumeEvent();
                m_TasksManager.AddTaskToQueue(this);
            }
        }

        /// <summary>
        /// Files are removed before the base task is deleted.
        /// </summary>
        protected override void DeleteTask()
        {
            DeleteFiles();

            base.DeleteTask();
        }

        /// <summary>
        /// The conversion output is removed only while converting. Downloaded parts are removed
        /// unless the task is complete or the merge steps have finished, since after that the list
        /// points at merged output.
        /// </summary>
        private void DeleteFiles()
        {
            if (m_TaskStatus == TaskStatus.Converting)
            {
                if (OutputAudioFile != "")
                {
                    try
                    {
                        File.Delete(OutputAudioFile);
                    }
                    catch { }
                }
            }

            if (m_TaskStatus != TaskStatus.Complete && isMuxingCompleted == false)
            {
                foreach (var file in m_Files)
                {
                    try
                    {
                        File.Delete(file.DownloadFilePath);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// The base version accepts only a single jpg or gif link and turns conversion off. Any
        /// other result is null, which Parse reports as a parse error.
        /// </summary>
        public virtual VideoLink FindBestVideoLinkAccordingToConfiguration()
        {
            if (VidParseResult.VideoLinks.Count == 1 && NoMergeFormats.Contains(VidParseResult.VideoLinks[0].FormatInfo.Format))
            {
                this.m_ConversionNeeded = false;
                return VidParseResult.VideoLinks[0];
            }

            return null;
        }

        /// <summary>
        /// Generate the right file name according to the options that choosen.
        /// </summary>
        /// <param name="isConverted">Indicate if the file should be converted.</param>
        /// <param name="ConvertTo">Indicate the current file extension.</param>
        /// <returns>A unique file name</returns>
        private string GetAvailableFileName(bool isConverted, string ConvertTo, string requestedFileName = null)
        {
            // Precedence: a requested name, then a random number for intermediate files, then
            // prefix plus title. FileUtils.GetAvailableFileName then makes the path unique in the
            // target folder with the given extension.
            var validFileName = "";

            if (requestedFileName != null)
            {
                validFileName = Utils.MakeValidFileName(requestedFileName);
            }
            else
            {
                if (isConverted)
                {
                    // Random.Next excludes the upper bound, so the name is a ten-digit number from
                    // 1000000000 to 1999999999.
                    validFileName = rand.Next(1000000000, 2000000000).ToString();
                }
                else
                {
                    validFileName = Utils.MakeValidFileName(Config.Prefix + VidParseResult.Title);
                }
            }

            return FileUtils.GetAvailableFileName(this.m_Config.Dir + "\\" + validFileName, ConvertTo);
        }

        /// <summary>
        /// Dispatches on the first URL. A "file:" prefix is stripped and the file is copied; an
        /// argument string starting with an rtmp URL goes to rtmpdump; anything else is an HTTP
        /// download. With no usable URL the task fails as a parse error.
        /// </summary>
        private void DownloadVideo()
        {
            if (DownloadLink != null && DownloadLink.Url != null && DownloadLink.Url.Count > 0 && DownloadLink.Url[0] != null)
            {
                if (DownloadLink.Url[0].StartsWith("file:"))
                {
                    DownloadFromPreMadeFiles();
                }
                else if (DownloadLink.Url[0].StartsWith("-r \"rtmp://"))
                {
                    DownloadVideoFromRTMP();
                }
                else
                {
                    try
                    {
                        DownloadVideoRegular();
                    }
                    catch (Exception ex)
                    {
                        // Collects the HTTP error, link and file counts, and playlist position
                        // into the shared extraData before rethrowing, so the failing state is
                        // recorded.
                        extraData += "HttpUtilsError: " + HttpUtils.error + "\n";

                        extraData += "Error in DownloadVideoRegular."
                            + " Url=" + m_ParseResult.Url + "."
                            + " UrlsCount=" + DownloadLink.Url.Count + "."
                            + " filesCount=" + m_Files.Count + "."
                            + " Itag=" + DownloadLink.Itag + Environment.NewLine;

                        if (DownloadLink.Audio != null)
                        {
                            extraData += "AudioUrlsCount=" + DownloadLink.Audio.Url.Count
                                + ". AudioItag=" + DownloadLink.Audio.Itag + Environment.NewLine;
                        }

                        if (m_Files.Count > 0)
                        {
                            if (m_Files[0].m3u8Links != null)
                            {
                                extraData += "m3u8LinsCount = " + m_Files[0].m3u8Links.Count + Environment.NewLine;
                            }

                            extraData += "m3u8Index = " + m_Files[0].m3u8Index + Environment.NewLine;
                            extraData += "m3u8Offset = " + m_Files[0].m3u8Offset + Environment.NewLine;

                        }

                        throw ex;
                    }
                }
            }
            else
            {
                m_TaskStatus = TaskStatus.Failed;

                OnError(new TaskErrorEventArgs(TaskErrors.ParseError));
            }
        }

        /// <summary>
        /// Runs in two phases. The download phase is skipped if the task is paused, failed or
        /// already converting; if the manager queues the task instead, the method returns and runs
        /// again later. The conversion phase runs only if nothing paused or failed during the
        /// download.
        /// </summary>
        private void RunDownloadTask()
        {
            Stp = new Stopwatch();

            if (!m_Paused && !pauseForced && m_TaskStatus != TaskStatus.Failed && m_TaskStatus != TaskStatus.Converting)
            {
                m_TaskStatus = TaskStatus.Downloading;

                // A true result means the task was put in the manager's download queue and not
                // started now.
                if (!m_TasksManager.AddTaskToDownloadingQueueIfNeeded(this))
                {
                    m_IsInQueue = false;

                    OnProgressChanged(new ProgressChangedEventArgs(ProgressState.Downloading, m_PrevPercantage, "", 0));

                    DownloadVideo();
                }
                else
                {
                    m_IsInQueue = true;

                    return;
                }
            }

            if (!m_Paused && !pauseForced && m_TaskStatus != TaskStatus.Failed)
            {
                bool finishedSuccessfully = true;
                bool convertingFailed = false;

                if (IsConversionNeeded())
                {
                    m_TaskStatus = TaskStatus.Converting;

                    m_PrevPercantage = 0;

                    FireConversionStartedEvent();

                    // When the converting queue takes the task, it is not a failure.
                    // finishedSuccessfully stays false without an error, so a later run picks the
                    // task up while its status is Converting.
                    if (!m_TasksManager.AddTaskToConvertingQueueIfNeeded(this))
                    {
                        finishedSuccessfully = Mux();

                        convertingFailed = !finishedSuccessfully;
                    }
                    else
                    {
                        finishedSuccessfully = false;

                        OnProgressChanged(new ProgressChangedEventArgs(ProgressState.Converting, 0, "", 0));
                    }
                }

                if (finishedSuccessfully)
                {
                    // For mp3 output, tags and cover art are added unless the global configuration
                    // is limited.
                    if (m_Config.Format == "mp3" && !GlobalConfiguration.Instance.Limited)
                    {
                        SaveThumbnailIfNeeded(m_Files[0].DownloadFilePath);
                    }

                    // After the merge steps, the single remaining entry is the finished file.
                    m_resultFilePath = m_Files[0].DownloadFilePath;
                  
                    m_TaskStatus = TaskStatus.Complete;
                  
                    OnComplete(new CompleteEventArgs(m_Files[0].DownloadFilePath, 1, 1));
                }
                else
                {
                    if (convertingFailed)
                    {
                        m_TaskStatus = TaskStatus.Failed;

                        OnError(new TaskErrorEventArgs(TaskErrors.ConversionError));
                    }
                }
            }
            else
            {
                // Paused or failed path: the forced-pause flag is cleared for the next run. A
                // pause progress event goes out once the first file has a size. An empty file list
                // would throw here.
                pauseForced = false;

                if (m_Files[0].FileSize > 0)
                {
                    UpdateProgress();
                }
            }
        }

        /// <summary>
        /// Conversion runs whenever more than one file is left to join, even if the format stays
        /// the same.
        /// </summary>
        private bool IsConversionNeeded()
        {
            return m_Files.Count > 1 || m_ConversionNeeded;
        }

        /// <summary>
        /// Runs rtmpdump with the link's argument string, filling its {0} placeholder with the
        /// first file's path. Progress is parsed from stderr, and the method polls every 200 ms
        /// until the process exits. A non-zero exit fails the task as a parse error. The field is
        /// cleared afterwards so Pause stops taking the kill path.
        /// </summary>
        private void DownloadVideoFromRTMP()
        {
            this.rtmpProcess = new Process
                {
                    StartInfo =
                        {
                            FileName = "rtmpdump.exe",
                            Arguments = string.Format(DownloadLink.Url[0], m_Files[0].DownloadFilePath),
                            UseShellExecute = false,
                            RedirectStandardOutput = true, 
                            RedirectStandardError = true,
                            CreateNoWindow = true,
                        }
                };

            vidLength = VidParseResult.Length;

            rtmpProcess.ErrorDataReceived += rtmpProgress_OutputDataReceived;

            rtmpProcess.Start();
            rtmpProcess.BeginErrorReadLine();

            while (!rtmpProcess.HasExited)
            {
                Thread.Sleep(200);
            }

            if (rtmpProcess.ExitCode != 0)
            {
                m_TaskStatus = TaskStatus.Failed;

                OnError(new TaskErrorEventArgs(TaskErrors.ParseError));
            }

            rtmpProcess = null;
        }

        private void DownloadFromPreMadeFiles()
        {
            // File is already downloaded - copy it
            File.Copy(DownloadLink.Url[0].Substring(5), m_Files[0].DownloadFilePath);
        }

        /// <summary>
        /// Reads rtmpdump stderr lines. The first "INFO: filesize N" line sets the total while it
        /// is still unknown. Later lines containing " kB" set bytesDownloaded to that figure times
        /// 1024; for example, "1536.000 kB" becomes 1,572,864 bytes. Progress is reported only once
        /// a total is known.
        /// </summary>
        void rtmpProgress_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
            {
                if (m_Files[0].FileSize == 0)
                {
                    Match fileSizeMatch = Regex.Match(e.Data, @"INFO:\s*filesize\s*(?<size>[0-9\.]*)");
                    double fileSize;

                    if (fileSizeMatch.Success && double.TryParse(fileSizeMatch.Groups["size"].Value, out fileSize))
                    {
                        m_Files[0].FileSize = (long)fileSize;
                    }
                }

                Match SizeMatch = Regex.Match(e.Data, @"(?<size>.*) kB");
                double sizeNum;

                if (SizeMatch.Success && double.TryParse(SizeMatch.Groups["size"].Value, out sizeNum))
                {
                    bytesDownloaded = (long)(sizeNum * 1024);
                }

                if (m_Files[0].FileSize > 0)
                {
                    UpdateProgress();
                }
            }
        }

        /// <summary>
        /// HTTP download loop. Each pass maps bytesDownloaded to a file and offset, opens that file
        /// for append, requests from the offset and writes chunks until the stream ends, errors or
        /// the task pauses. Size estimates are refined after each response. The loop repeats until
        /// the byte count reaches the sum of sizes.
        /// </summary>
        private void DownloadVideoRegular()
        {
            Dictionary<string, long> fileSizes = new Dictionary<string, long>();

            Stp.Start();

            // maxBytesPerSecond is long.MaxValue, so the inner loop never stops on its own byte
            // count; a response ends on stream end, an exception or a pause.
            long bufferSize = 1024 * 50; // 50kb
            long maxBytesPerSecond = long.MaxValue;

            // Allows at most two re-parses when the very first YouTube request fails before any
            // byte has been written.
            int errorCounter = 2;

            #region Arrays init

            // The counts decide whether the 10 MB chunked requests apply, which needs exactly one
            // file of the current kind.
            int fileVideoCount = 0;
            int fileAudioCount = 0;
            bool firstResume = true;

            foreach (DownloadFile file in m_Files)
            {
                if (file.IsVideo)
                {
                    fileVideoCount++;
                }
                else
                {
                    fileAudioCount++;
                }
            }
            #endregion

            // For an HLS playlist, segment links are loaded once and appended into file 0. An
            // empty playlist fails the task. The size estimate is 1,000,000 bytes per segment, so
            // 120 segments start at 120,000,000 bytes; the estimate is refined after each segment.
            if (DownloadLink.Url[0].EndsWith(".m3u8") && m_Files[0].m3u8Links == null)
            {
                m_Files[0].m3u8Links = new List<string>();

                //Load Metadata - M3U8 files links list
                UpdateM3U8Links();

                if (m_Files[0].m3u8Links.Count == 0)
                {
                    m_TaskStatus = TaskStatus.Failed;
                    OnError(new TaskErrorEventArgs(TaskErrors.ParseError));
                    return;
                }

                m_Files[0].FileSize = m_Files[0].m3u8Links.Count * 1000000;
            }

            // The zero test keeps the loop running when every size is still 0 and nothing has been
            // read.
            while (bytesDownloaded == 0 || bytesDownloaded < TotalFilesSize)
            {
                int fileNumber;
                long currentFilePosition;

                // A pause between requests ends the loop without opening another file.
                if (m_Paused)
                {
                    break;
                }

                ReadPosition(bytesDownloaded, out fileNumber, out currentFilePosition);

                FileStream outputStream = GetFile(fileNumber);

                // GetFile has already set the failed status and raised the error.
                if (outputStream == null)
                {
                    return;
                }

                string currentLink;
                long from = 0;

                // Indexes past the video URLs belong to audio. With two video URLs, file index 3
                // maps to audio URL 1.
                if (fileNumber >= DownloadLink.Url.Count && m_IsMergingVideoAndAudioNeeded)
                {
                    currentLink = DownloadLink.Audio.Url[fileNumber - DownloadLink.Url.Count];
                    from = currentFilePosition;
                }
                else if (m_Files[0].m3u8Links == null)
                {
                    currentLink = DownloadLink.Url[fileNumber];
                    from = currentFilePosition;
                }
                else
                {
                    currentLink = m_Files[0].m3u8Links[m_Files[0].m3u8Index];
                    from = m_Files[0].m3u8Offset;
                }

                long to = 0;
                long currentFileSize = long.MaxValue;

                // For a single YouTube video or audio file, the full size is fetched once per link
                // and cached, and each request ends at most 10 MB past its start. With size
                // 25,000,000 and start 0, the end is 10,485,759; the next request starts at
                // 10,485,760. `to` keeps the full size for UpdateFilesParameters. Other sources
                // request with an open end of long.MaxValue.
                if (m_Files[fileNumber].IsVideo && fileVideoCount == 1 ||
                        !m_Files[fileNumber].IsVideo && fileAudioCount == 1)
                {
                    if (m_Parser.GetSource() == "YouTube")
                    {
                        if (!fileSizes.ContainsKey(currentLink))
                        {
                            fileSizes.Add(currentLink, HttpUtils.GetFileSize(currentLink, m_Parser.Authenticator));
                        }

                        to = fileSizes[currentLink];

                        currentFileSize = Math.Min(from + 1024 * 1024 * 10 - 1, to); // 10MB per Request
                        // Diagnostics only, recorded when the requested end falls before the
                        // start.
                        if(currentFileSize < from)
                        {
                            extraData += "LoggedInState=" + m_Parser.Authenticator.LoggedInState + Environment.NewLine;
                            extraData += "url=" + currentLink + Environment.NewLine;
                            extraData += "fileSize=" + to + Environment.NewLine;
                            extraData += "from=" + from + Environment.NewLine;
                            extraData += "to=" + currentFileSize + Environment.NewLine;
                        }
                    }
                }

                bool isRedirected = true;
                bool unavailable = true;

                var webResponse = HttpUtils.GetWebResponse(currentLink, from, currentFileSize, out isRedirected, out unavailable, m_Parser.Authenticator, DownloadLink.Referer);

                // Failed requests, checked in order: YouKu, or Niconico after the first part,
                // parse again and retry; a redirect fails the task so it can be re-parsed; an
                // unavailable Instagram photo is dropped; the first YouTube request parses again
                // up to twice; anything else waits 5 seconds and retries with no limit.
                if (webResponse == null)
                {
                    outputStream.Close();

                    if (m_Parser.GetSource() == "YouKu" || (m_Parser.GetSource() == "Niconico" && fileNumber > 0))
                    {
                        // The new parse replaces the link, while m_Files stays as it is, so the
                        // new link must have the same number of URLs.
                        m_ParseResult = m_Parser.ParseUrl(new ParseConfig(m_Url, m_Config));
                        DownloadLink = FindBestVideoLinkAccordingToConfiguration();

                        continue;
                    }

                    if (isRedirected)
                    {
                        m_TaskStatus = TaskStatus.Failed;

                        OnProgressChanged(new ProgressChangedEventArgs(ProgressState.Error, m_PrevPercantage, "", TotalFilesSize));
                        OnError(new TaskErrorEventArgs(TaskErrors.ParseError)); // requires re-parse

                        return;
                    }

                    if (unavailable && m_Files.Count > 0 && m_Parser.GetSource() == "Instagram Photos")
                    {
                        // The file entry and its URL are removed together so their indexes stay
                        // aligned; the next pass maps to the following file.
                        m_Files.RemoveAt(fileNumber);
                        DownloadLink.Url.RemoveAt(fileNumber);
                        continue;
                    }

                    if (m_Parser.GetSource() == "YouTube" && fileNumber == 0 && bytesDownloaded == 0 && errorCounter > 0)
                    {
                        errorCounter--;

                        var res = m_Parser.ParseUrl(new ParseConfig(m_Url, m_Config)) as VideoParseResult;

                        if (res != null && res.VideoLinks != null && res.VideoLinks.Count > 0)
                        {
                            m_ParseResult = res;
                            DownloadLink = FindBestVideoLinkAccordingToConfiguration();
                        }

                        continue;
                    }

                    // The first plain retry is silent; later ones report Reconnecting.
                    if (firstResume)
                    {
                        firstResume = false;
                    }
                    else
                    {
                        OnProgressChanged(new ProgressChangedEventArgs(ProgressState.Reconnecting, m_PrevPercantage, "", TotalFilesSize));
                    }

                    Thread.Sleep(5000);

                    continue;
                }

                // With no cached size, the response Content-Length is used. It can be -1 when
                // unknown, and UpdateFilesParameters ignores -1.
                if (to == 0)
                {
                    to = webResponse.ContentLength;
                }

                UpdateFilesParameters(fileNumber, to, currentFilePosition, DownloadLink.IsFirstFileIsMetaDataFile);

                // The task may have been paused while the request was open.
                if (m_Paused)
                {
                    outputStream.Close();
                    return;
                }

                Stream outputNetworkStream = webResponse.GetResponseStream();

                long read = 0;
                byte[] buffer = new byte[bufferSize];
                int r = 0;

                // Read or network errors end only this response. The outer loop reconnects from
                // the updated byte count, and other exceptions are also logged with a code.
                try
                {
                    while (!m_Paused)
                    {
                        if (read >= maxBytesPerSecond)
                        {
                            break;
                        }
                        else
                        {
                            if ((r = Read(bufferSize, outputNetworkStream, buffer)) <= 0)
                            {
                                break;
                            }
                            else
                            {
                                outputStream.Write(buffer, 0, r);

                                bytesDownloaded += r;
                                read += r;

                                UpdateProgress();
                            }
                        }
                    }
                }
                catch (WebException exc)
                {
                    UpdateProgress();
                }
                catch (IOException exc)
                {
                    UpdateProgress();
                }
                catch (Exception exc)
                {
                    CoreManager.Instance.AddError(exc.Message, 215);
     
                    UpdateProgress();
                }

                webResponse.Close();
                outputStream.Close();

                // Extrapolates the HLS file size as the average bytes per finished segment times
                // the segment count. After segment index 9, 20,000,000 bytes on disk and 120 links
                // give 20,000,000 / 10 * 120 = 240,000,000.
                if (m_Files[0].m3u8Links != null)
                {
                    long fileSize = new FileInfo(m_Files[fileNumber].DownloadFilePath).Length;

                    m_Files[fileNumber].FileSize = fileSize / (m_Files[0].m3u8Index + 1) * m_Files[0].m3u8Links.Count;

                    // At the end of a segment, the next one starts at offset 0. Once every known
                    // segment is done, the playlist is fetched again. If no segments were added,
                    // the estimate equals the bytes on disk, which ends the outer loop.
                    if (r == 0) // End of file was reached
                    {
                        m_Files[0].m3u8Index++;
                        m_Files[0].m3u8Offset = 0;

                        if (m_Files[0].m3u8Index == m_Files[0].m3u8Links.Count)
                        {
                            UpdateM3U8Links();
                            m_Files[fileNumber].FileSize = fileSize / m_Files[0].m3u8Index * m_Files[0].m3u8Links.Count;
                        }
                    }
                    else
                    {
                        // A partly read segment resumes at the saved offset. On the last segment
                        // the size is raised by one so the total stays above the byte count and
                        // the loop retries instead of finishing.
                        m_Files[0].m3u8Offset += read;

                        if (m_Files[0].m3u8Index == m_Files[0].m3u8Links.Count - 1)
                        {
                            m_Files[fileNumber].FileSize++;
                        }
                    }
                }
                else
                {
                    // For an estimated size, reaching stream end makes the on-disk length real.
                    // Otherwise the size becomes length + 1 so that ReadPosition returns to this
                    // file's end. For example, an estimate of 100,000 with 250,000 bytes written
                    // and a broken stream gives 250,001, and the retry starts at 250,000.
                    if (!m_Files[fileNumber].IsFileSizeRealValue)
                    {
                        long fileSize = new FileInfo(m_Files[fileNumber].DownloadFilePath).Length;

                        if (r == 0 && fileSize > 0)
                        {
                            m_Files[fileNumber].FileSize = fileSize;
                            m_Files[fileNumber].IsFileSizeRealValue = true;
                        }
                        else
                        {
                            m_Files[fileNumber].FileSize = fileSize + 1;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Waits in 50 ms steps while the throttle reports the shared limit as reached, then reads
        /// up to one buffer and reports the count. A return of 0 means the stream has ended.
        /// </summary>
        private static int Read(long bufferSize, Stream outputNetworkStream, byte[] buffer)
        {
            while (DownloadThrottle.IsSpeedLimitReached())
            {
                Thread.Sleep(50);
            }

            int result = outputNetworkStream.Read(buffer, 0, (int)(bufferSize));
            DownloadThrottle.CountBytesRead(result);
            return result;
        }

        /// <summary>
        /// The first response that gives a size for an estimated file stores size plus offset,
        /// because the response covers the rest from that offset. For example, offset 3,000,000 and
        /// length 7,000,000 give 10,000,000. The first real media file also passes its size to
        /// later estimated files of the same kind. All tasks are then saved so a restart keeps the
        /// sizes.
        /// </summary>
        private void UpdateFilesParameters(int fileNumber, long totalFileSize, long from, bool isFirstFileMetaDataFile)
        {
            if (!m_Files[fileNumber].IsFileSizeRealValue && totalFileSize != -1)
            {
                long realTotalFileSize = totalFileSize + from;

                m_Files[fileNumber].FileSize = realTotalFileSize;
                m_Files[fileNumber].IsFileSizeRealValue = true;

                if ((fileNumber == 0 && !isFirstFileMetaDataFile) || (fileNumber == 1 && isFirstFileMetaDataFile))
                {
                    for (int index = fileNumber + 1; index < m_Files.Count; index++)
                    {
                        if (!m_Files[index].IsFileSizeRealValue && m_Files[index].IsVideo == m_Files[fileNumber].IsVideo)
                        {
                            m_Files[index].FileSize = realTotalFileSize;
                        }
                    }
                }

                m_TasksManager.SaveAllTasks(true);
            }
        }

        /// <summary>
        /// Opens the current part in the mode from GetFileMode. Any failure marks the task failed,
        /// raises AccessDenied and returns null, and DownloadVideoRegular then stops.
        /// </summary>
        private FileStream GetFile(int fileNumber)
        {
            try
            {
                return new FileStream(m_Files[fileNumber].DownloadFilePath, GetFileMode());
            }
            catch (UnauthorizedAccessException)
            {
                m_TaskStatus = TaskStatus.Failed;

                OnError(new TaskErrorEventArgs(TaskErrors.AccessDenied));

                return null;
            }
            catch (DirectoryNotFoundException)
            {
                m_TaskStatus = TaskStatus.Failed;

                OnError(new TaskErrorEventArgs(TaskErrors.AccessDenied));

                return null;
            }
            catch (IOException ex)
            {
                m_TaskStatus = TaskStatus.Failed;

                OnError(new TaskErrorEventArgs(TaskErrors.AccessDenied));

                CoreManager.Instance.AddError(ex.Message, 212);

                return null;
            }
            catch (Exception ex)
            {
                m_TaskStatus = TaskStatus.Failed;

                OnError(new TaskErrorEventArgs(TaskErrors.AccessDenied));

                CoreManager.Instance.AddError(m_Files[fileNumber].DownloadFilePath, 213);

                return null;
            }
        }

        /// <summary>
        /// After the first fetch, refetches are spaced at least 8.5 seconds apart. Lines holding
        /// only an https link are taken as segments. They are de-duplicated by the number in
        /// "/sq/N/", or by the whole URL, and appended, so existing indexes stay valid.
        /// </summary>
        private void UpdateM3U8Links() // Get All M3U8 links files to download
        {
            if (m_Files[0].m3u8Links.Count > 0)
            {
                TimeSpan timeSince = DateTime.Now.Subtract(lastImageFromTimedLink);
                if (timeSince.TotalMilliseconds < 8500)
                {
                    Thread.Sleep(8500 - (int)timeSince.TotalMilliseconds);
                }
            }

            lastImageFromTimedLink = DateTime.Now;

            var m3u8FileData = GetM3U8FileData();

            if (m3u8FileData != null)
            {
                var matches = Regex.Matches(m3u8FileData, "\n(?<segLink>https://[^\n]*)\n");

                foreach (Match match in matches)
                {
                    var currentSeqNum = GetSeqNum(match.Groups["segLink"].Value);

                    if (!IsInListBySeqNum(m_Files[0].m3u8Links, currentSeqNum))
                    {
                        m_Files[0].m3u8Links.Add(match.Groups["segLink"].Value);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the playlist as UTF-8. Any failure, including a null response, returns null, and
        /// the segment list is left unchanged.
        /// </summary>
        private string GetM3U8FileData()
        {
            try
            {
                bool isRedirected;
                bool unavailable;
                var webResponse = HttpUtils.GetWebResponse(DownloadLink.Url[0], 0, long.MaxValue, out isRedirected, out unavailable, m_Parser.Authenticator, DownloadLink.Referer, false, true);
                Stream outputNetworkStream = webResponse.GetResponseStream();
                System.Text.Encoding encode = System.Text.Encoding.GetEncoding("utf-8");

                var data = new StreamReader(outputNetworkStream, encode).ReadToEnd();

                webResponse.Close();

                return data;
            }
            catch
            {
                return null;
            }
        }

        private bool IsInListBySeqNum(List<string> m3u8Links, string seqNum)
        {
            foreach (var link in m3u8Links)
            {
                if (GetSeqNum(link) == seqNum)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// For a URL containing "/sq/42/", the key is "42". URLs without that pattern are compared
        /// as whole strings.
        /// </summary>
        private string GetSeqNum(string url)
        {
            var seqNumFromLink = Regex.Match(url, @"/sq/(?<sq>\d+)/");
            if (seqNumFromLink.Success)
            {
                return seqNumFromLink.Groups["sq"].Value;
            }

            return url;
        }

        /// <summary>
        /// Walks the files adding up sizes. A file with size 0 that isn't real is picked at offset
        /// 0. Otherwise the first file whose running end passes bytesVal is picked. With sizes
        /// [100, 50, 80] and bytesVal 120: 100 is not past 120, 150 is, so the result is file 1 at
        /// offset 50 - (150 - 120) = 20. Past the total, it falls back to file 0 at 0.
        /// </summary>
        private void ReadPosition(long bytesVal, out int fileNumber, out long currentFilePosition)
        {
            fileNumber = 0;
            currentFilePosition = 0;

            long count = 0;

            for (int fc = 0; fc < m_Files.Count; fc++)
            {
                if (m_Files[fc].FileSize == 0 && !m_Files[fc].IsFileSizeRealValue)
                {
                    fileNumber = fc;
                    currentFilePosition = 0;

                    return;
                }

                count += m_Files[fc].FileSize;

                if (count > bytesVal)
                {
                    fileNumber = fc;

                    currentFilePosition = m_Files[fileNumber].FileSize - (count - bytesVal);

                    return;
                }
            }
        }

        /// <summary>
        /// Returns the Content-Length of a request made with no range, or -1 when no response comes
        /// back. Content-Length itself can also be -1.
        /// </summary>
        private long GetFileSize(string url, string referer = null)
        {
            bool isRedirected;
            bool unavailable;

            var webResponse = HttpUtils.GetWebResponse(url, 0, long.MaxValue, out isRedirected, out unavailable, m_Parser.Authenticator, referer);

            if (webResponse != null)
            { 
                long size = webResponse.ContentLength;
                webResponse.Close();
                return size;
            }

            return -1; // if failed to get webResponse return -1
        }

        /// <summary>
        /// CreateNew is used only at the very start and only when file 0 is missing; it checks file
        /// 0 whatever part is being opened. Append opens or creates any other part and writes at
        /// its end, which matches the resume offset.
        /// </summary>
        private FileMode GetFileMode()
        {
            // If file does not exists and first bytes to read are zero, lets create new file
            if (bytesDownloaded == 0 && !File.Exists(m_Files[0].DownloadFilePath))
            {
                return FileMode.CreateNew;
            }
            else
            {
                return FileMode.Append;
            }
        }

        /// <summary>
        /// With merging plus conversion, the merge covers 0 to 1 percent and the conversion 1 to
        /// 100 percent. With merging only, the merge spans 0 to 100 percent. With one file, the
        /// conversion spans 0 to 100 percent. An empty list leaves the values as they were.
        /// </summary>
        private void CalcConvertingProgressParams()
        {
            if (m_Files.Count > 1) // Merge videos or convert after merging.
            {
                if (m_ConversionNeeded) // First merging and then, converting.
                {
                    PrevPerc = 1;

                    PrevPercMod = 99;
                }
                else
                {
                    PrevPerc = 100;

                    PrevPercMod = 0;
                }
            }
            else if (m_Files.Count == 1)
            {
                PrevPerc = 0;
                PrevPercMod = 100;
            }
        }

        /// <summary>
        /// Steps in order: merge video parts, merge audio parts, mux video with audio, then
        /// convert. Each step runs only if the previous one succeeded. The muxed flag is set before
        /// conversion, so a later delete keeps the merged file. Exceptions from muxing or
        /// converting are recorded in extraData and rethrown.
        /// </summary>
        private bool Mux()
        {
            CalcConvertingProgressParams();

            bool muxingSuccess = true;

            if (m_IsMergingVideoFilesNeeded != IsMergingVideoFilesNeeded.NoNeed)
            {
                muxingSuccess = MergeVideoFilesIfNeeded();
            }

            if (muxingSuccess)
            {
                if (m_IsMergingVideoAndAudioNeeded)
                {
                    try
                    {
                        muxingSuccess = MergeVideoAndAudioIfNeeded();
                    }
                    catch (Exception exc)
                    {
                        string UrlsCount = "null";

                        if (DownloadLink != null)
                        {
                            UrlsCount = DownloadLink.Url.Count.ToString();
                        }

                        extraData = "Error in MergeAudioAndVideo."
                            + " Url=" + m_ParseResult.Url + "."
                            + " UrlsCount=" + UrlsCount + "."
                            + " filesCount=" + m_Files.Count;

                        throw exc;
                    }
                }
            }

            if (muxingSuccess)
            {
                isMuxingCompleted = true;

                if (m_ConversionNeeded)
                {
                    try
                    {
                        muxingSuccess = ConvertToOtherFormatIfNeeded();
                    }
                    catch (Exception exc)
                    {
                        string UrlsCount = "null";

                        if (DownloadLink != null)
                        {
                            UrlsCount = DownloadLink.Url.Count.ToString();
                        }

                        extraData = "Error in ConvertToOtherFormat."
                            + " Url=" + m_ParseResult.Url + "."
                            + " UrlsCount=" + UrlsCount + "."
                            + " filesCount=" + m_Files.Count;

                        throw exc;
                    }
                }
            }

            return muxingSuccess;
        }

        /// <summary>
        /// Video parts are merged before audio parts; the first failure stops the merge.
        /// </summary>
        private bool MergeVideoFilesIfNeeded()
        {
            if (!MergeVideoFilesIfNeeded(true))
            {
                return false;
            }

            if (!MergeVideoFilesIfNeeded(false))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Concatenates the parts in list order and skips entries with size 0 or less. Any failure
        /// deletes the partial output and returns false.
        /// </summary>
        private bool MergeClips(List<DownloadFile> tempFiles, string save)
        {
            // Create a file to write to.
            try
            {
                using (FileStream target = File.Create(save))
                {
                    foreach (DownloadFile file in tempFiles)
                    {
                        if (file.FileSize > 0)
                        {
                            using (var source = File.OpenRead(file.DownloadFilePath))
                            {
                                source.CopyTo(target);
                            }
                        }
                    }
                }

                return true;
            }
            catch
            {
                try
                {
                    File.Delete(save);
                }
                catch { }

                return false;
            }
        }

        /// <summary>
        /// Fewer than two parts of the kind leave nothing to do. The output takes the first part's
        /// extension and a random name if later steps follow. BinaryMerge concatenates bytes;
        /// otherwise ffmpeg's concat demuxer copies streams from a list file. The merged parts are
        /// then deleted and replaced by one entry.
        /// </summary>
        private bool MergeVideoFilesIfNeeded(bool isVideoFiles)
        {
            var tempFiles = GetFilesByMaterialType(m_Files, isVideoFiles);

            if (tempFiles.Count < 2)
            {
                return true;
            }

            var saveFilePath = GetAvailableFileName(m_ConversionNeeded || m_IsMergingVideoAndAudioNeeded, tempFiles[0].DownloadFilePath.Substring(tempFiles[0].DownloadFilePath.LastIndexOf(".") + 1));

            if (m_IsMergingVideoFilesNeeded == IsMergingVideoFilesNeeded.BinaryMerge)
            {
                if (!MergeClips(tempFiles, saveFilePath))
                {
                    return false;
                }
            }
            else
            {
                // One "file 'path'" line per part. "-safe 0" lets the concat demuxer accept the
                // absolute paths written there.
                var listFilesTxt = GetAvailableFileName(true, "txt");

                using (StreamWriter writer = new StreamWriter(listFilesTxt))
                {
                    for (int i = 0; i < tempFiles.Count; i++)
                    {
                        writer.WriteLine("file '" + tempFiles[i].DownloadFilePath + "'");
                    }
                }

                var args = "-f concat -safe 0 -i \"" + listFilesTxt + "\" -c copy \"" + saveFilePath + "\""; // ffmpeg -f concat -safe 0 -i mylist.txt -c copy output.ts https://trac.ffmpeg.org/wiki/Concatenate

                convertProcess = new Process
                {
                    StartInfo = {
                                    FileName = "ffmpeg.exe",
                                    Arguments = args,
                                    UseShellExecute = false,
                                    RedirectStandardOutput = true,
                                    RedirectStandardError = true,
                                    CreateNoWindow = true
                    }
                };

                try
                {
                    convertProcess.Start();
                }
                catch
                {
                    return false;
                }

                convertProcess.BeginErrorReadLine();

                while (!convertProcess.HasExited)
                {
                    Thread.Sleep(100);
                }

                // A forced pause returns before the exit code is checked and leaves the list file
                // on disk.
                if (pauseForced)
                {
                    pauseForced = false;
                    return false;
                }

                if (listFilesTxt != null)
                {
                    try
                    {
                        File.Delete(listFilesTxt);
                    }
                    catch { }
                }

                if (convertProcess.ExitCode != 0)
                {
                    return false;
                }
            }

            // remove streams from single stream in pool
            for (var i = m_Files.Count - 1; i >= 0; i--)
            {
                if (m_Files[i].IsVideo == isVideoFiles)
                {
                    try
                    {
                        File.Delete(m_Files[i].DownloadFilePath);
                    }
                    catch { }

                    m_Files.RemoveAt(i);
                }
            }

            // add the new united stream
            var newFile = new DownloadFile(12345678, saveFilePath, false, isVideoFiles);
            // Video goes to the front and audio to the end, so the video-first order used by the
            // mux step holds.
            if (isVideoFiles)
            {
                m_Files.Insert(0, newFile);
            }
            else
            {
                m_Files.Add(newFile);
            }

            // Saves all tasks so that a restart sees the merged list in place of the deleted
            // parts.
            m_TasksManager.SaveAllTasks(true);

            return true;
        }

        /// <summary>
        /// Keeps list order, which the merge relies on for the order of parts.
        /// </summary>
        private List<DownloadFile> GetFilesByMaterialType(List<DownloadFile> files, bool isVideoFiles)
        {
            var res = new List<DownloadFile>();

            foreach (var file in files)
            {
                if (file.IsVideo == isVideoFiles)
                {
                    res.Add(file);
                }
            }
          
            return res;
        }

        /// <summary>
        /// Runs ffmpeg with the subclass arguments from the first file into OutputAudioFile. Code
        /// -11 means the process couldn't start and -10 means ffmpeg.exe wasn't found in the
        /// working directory. The returned value tells RunDownloadTask whether conversion
        /// succeeded; a false value is reported as a conversion error even though a file is kept.
        /// </summary>
        private bool ConvertToOtherFormatIfNeeded()
        {
            string saveFormat = this.m_Config.Format;

            OutputAudioFile = GetAvailableFileName(true, saveFormat);
            int processExitCode = 0;

            vidLength = VidParseResult.Length;

            if (File.Exists("ffmpeg.exe"))
            {
                m_PrevPercantage = 0;

                convertProcess = new Process
                {
                    StartInfo = {
                                    FileName = "ffmpeg.exe",
                                    Arguments = GetConversionParams(m_Files[0].DownloadFilePath, OutputAudioFile),
                                    UseShellExecute = false,
                                    RedirectStandardOutput = false,
                                    RedirectStandardError = true,
                                    CreateNoWindow = true
                    }
                };

                convertProcess.ErrorDataReceived += ConvertProgressOutputDataReceived;

                try
                {
                    convertProcess.Start();
                }
                catch
                {
                    processExitCode = -11;
                }

                // Conversion runs at below-normal priority when the process allows it.
                if (processExitCode == 0)
                {
                    try
                    {
                        convertProcess.PriorityClass = ProcessPriorityClass.BelowNormal;
                    }
                    catch { }

                    convertProcess.BeginErrorReadLine();

                    while (!convertProcess.HasExited)
                    {
                        Thread.Sleep(200);
                    }

                    if (pauseForced)
                    {
                        pauseForced = false;
                        return false;
                    }

                    processExitCode = convertProcess.ExitCode;
                }
            }
            else
            {
                processExitCode = -10;
            }

            string realFormat;
            string sourceFilePath;
            bool ConvertionDone;

            // On failure the unconverted file is kept under its source format and the partial
            // output is deleted. On success the source is deleted and the converted file is kept.
            if (processExitCode != 0) // Cancel Convert because of Convert Error
            {
                ConvertionDone = false;

                if (DownloadLink != null)
                {
                    realFormat = DownloadLink.FormatInfo.Format; // Just in case of big format changis that non of the coder noticed the don't do Convertion becase of params.
                }
                else
                {
                    realFormat = m_Files[0].DownloadFilePath.Substring(m_Files[0].DownloadFilePath.LastIndexOf(".") + 1);
                }

                sourceFilePath = m_Files[0].DownloadFilePath;

                // Delete failed convertion file
                try
                {
                    File.Delete(this.OutputAudioFile);
                }
                catch { }
            }
            else
            {
                ConvertionDone = true;

                realFormat = m_Config.Format;

                sourceFilePath = OutputAudioFile;

                try
                {
                    File.Delete(m_Files[0].DownloadFilePath);
                }
                catch { }
            }

            // The final name is built from the title because isConverted is false. The move is
            // tried four times with 2-second waits; if every try fails, the file stays at its
            // source path.
            string saveFilePath = GetAvailableFileName(false, realFormat);
            int MoveTryCount = 4;

            for (int moveTry = 0; moveTry < MoveTryCount; moveTry++)
            {
                try
                {
                    File.Move(sourceFilePath, saveFilePath);
                    break;
                }
                catch (Exception ex)
                {
                    if (moveTry < MoveTryCount - 1)
                    {
                        Thread.Sleep(2000);
                    }
                    else
                    {
                        saveFilePath = sourceFilePath;
                    }
                }
            }

            // The first entry points at the final file whichever branch ran.
            m_Files[0].DownloadFilePath = saveFilePath;

            return ConvertionDone;
        }

        private bool MergeVideoAndAudioIfNeeded()
        {
            /// <example>MergeVideoAndAudioIfNeeded="-i 1.mp4 -i 2.m4a  -vcodec copy -acodec copy new.mp4"</example>

            string codecsParams = "-vcodec copy -acodec copy";
            // Takes the video from the first entry and the audio from the last entry. Both streams
            // are copied, except for webm video with m4a audio: the output then becomes mp4 with
            // ffmpeg's default codecs, and if mp4 was requested no conversion follows and the
            // progress split is recomputed.
            string tempFormat = m_Files[0].DownloadFilePath.Substring(m_Files[0].DownloadFilePath.LastIndexOf(".") + 1);

            if (tempFormat == "webm" && m_Files.Last().DownloadFilePath.Substring(m_Files.Last().DownloadFilePath.LastIndexOf(".") + 1) == "m4a")
            {
                tempFormat = "mp4";
                codecsParams = ""; // Audio should be now encoded to AAC.

                if (m_Config.Format == "mp4")
                {
                    m_ConversionNeeded = false;
                    CalcConvertingProgressParams();
                }
            }

            // The name is random if a conversion still follows, and title-based otherwise.
            string saveFilePath = GetAvailableFileName(m_ConversionNeeded, tempFormat);

            convertProcess = new Process();

            convertProcess.StartInfo.FileName = "ffmpeg.exe";
            convertProcess.StartInfo.Arguments = "-i \"" + m_Files[0].DownloadFilePath + "\" -i \""+ m_Files.Last().DownloadFilePath+"\" "+ codecsParams +" \"" + saveFilePath + "\"";
            convertProcess.StartInfo.UseShellExecute = false;
            convertProcess.StartInfo.RedirectStandardOutput = true;
            convertProcess.StartInfo.RedirectStandardError = true;
            convertProcess.StartInfo.CreateNoWindow = true;                   

            convertProcess.ErrorDataReceived += MergeProgressOutputDataReceived;

            try
            {
                convertProcess.Start();
            }
            catch
            {
                return false;
            }

            convertProcess.BeginErrorReadLine();

            while (!convertProcess.HasExited)
            {
                Thread.Sleep(100);
            }
           
            // A forced pause returns before the exit code is read.
            if (pauseForced)
            {
                pauseForced = false;
                return false;
            }

            if (convertProcess.ExitCode != 0)
            {
                return false;
            }

            // On success every input part is deleted and the list becomes the single muxed file.
            foreach (var file in m_Files)
            {
                try
                {
                    File.Delete(file.DownloadFilePath);
                }
                catch { }
            }

            m_Files = new List<DownloadFile>();
            m_Files.Add(new DownloadFile(12345678, saveFilePath, false, true)); // twelve in end is like dummy length

            m_TasksManager.SaveAllTasks(true);

            return true;
        }

        /// <summary>
        /// Removes ID3v1 tags and downloads the image into a per-task file. The image is attached
        /// only if it is 127,492 bytes or less. Title and artist come from the parse result, and
        /// the file is saved. Any exception is logged with a code and swallowed, so tagging never
        /// fails the task.
        /// </summary>
        private void SaveThumbnailIfNeeded(string outputAudioFile)
        {
            try
            {
                if (!string.IsNullOrEmpty(m_ParseResult.Image) && ConfigurationManager.Instance.AttachImageToMp3)
                {
                    var f = TagLib.File.Create(outputAudioFile);
                    f.RemoveTags(TagLib.TagTypes.Id3v1);
                    bool isRedirected;
                    bool unavailable;
             
                    var webResponse = HttpUtils.GetWebResponse(m_ParseResult.Image, 0, long.MaxValue, out isRedirected, out unavailable, m_Parser.Authenticator);
                    if (webResponse != null)
                    {
                        try
                        {
                            var imageStream = webResponse.GetResponseStream();
                            byte[] buffer = new byte[1024];

                            // download image from webResponse
                            int size;
                            long total = 0;
                            using (FileStream imageFileStream = new FileStream(GetAttachImageFullFilePath(), FileMode.Create))
                            {
                                while ((size = imageStream.Read(buffer, 0, buffer.Length)) != 0)
                                {
                                    total += size;
                                    imageFileStream.Write(buffer, 0, size);
                                }
                            }

                            if (total <= 127492)
                            {
                                TagLib.IPicture picture = new TagLib.Picture(GetAttachImageFullFilePath());

                                picture.Type = TagLib.PictureType.Other;
                                picture.MimeType = GetThumbnailContentType(m_ParseResult.Image);

                                f.Tag.Pictures = new TagLib.IPicture[] { picture };
                            }
                        }
                        catch
                        {
                            CoreManager.Instance.AddError("Attach Image", 600);
                        }
                        finally
                        {
                            webResponse.Close();
                        }
                    }

                    f.Tag.Title = VidParseResult.GetSongName();
                    f.Tag.Artists = new string[] { VidParseResult.Artist };
                    f.Save();
                }
            }
            catch
            {
                CoreManager.Instance.AddError("Tag Image", 700);
            }
        }

        /// <summary>
        /// Chooses the MIME type from the image URL's extension: .gif, .png, or jpeg for anything
        /// else.
        /// </summary>
        private string GetThumbnailContentType(string filePath)
        {
            if (filePath.ToLower().EndsWith(".gif"))
            {
                return "image/gif";
            }

            if (filePath.ToLower().EndsWith(".png"))
            {
                return "image/png";
            }

            return "image/jpeg";
        }

        private string GetAttachImageFullFilePath()
        {
            // One image file per task id, kept in a fixed subfolder of the user's application data
            // folder; the folder is created if missing.
            string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\YouTubeTalmeZo\Images\" + Id.ToString() + ".jpg";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        void ConvertProgressOutputDataReceived(object sendingProcess, DataReceivedEventArgs outLine)
        {
            // Maps step progress into overall progress. With PrevPerc 1 and PrevPercMod 99, 50
            // percent becomes 1 + 0.99 * 50 = 50.5.
            var prcStatus = GetPercentage(outLine.Data);
            if (prcStatus != -1)
            {
                m_PrevPercantage = PrevPerc + (PrevPercMod / 100 * prcStatus);

                OnProgressChanged(new ProgressChangedEventArgs(ProgressState.Converting, m_PrevPercantage, "", 0));
            }
        }

        void MergeProgressOutputDataReceived(object sendingProcess, DataReceivedEventArgs outLine)
        {
            // Merge progress uses PrevPerc as its share: 1 percent when a conversion follows, 100
            // percent otherwise.
            var prcStatus = GetPercentage(outLine.Data);
            if (prcStatus != -1)
            {
                m_PrevPercantage = PrevPerc / 100 * prcStatus;
                
                OnProgressChanged(new ProgressChangedEventArgs(ProgressState.Converting, m_PrevPercantage, "", 0));
            }
        }

        private double GetPercentage(string ffmpegMsg)
        {
            // With no known length, reads it from ffmpeg's "Duration: HH:MM:SS" line plus one
            // second; for example, 00:03:00 gives 181.
            if (vidLength == 0 && ffmpegMsg != null)
            {
                Match Time = Regex.Match(ffmpegMsg, @"Duration: (?<hours>[0-9]{2}):(?<mins>[0-9]{2}):(?<secs>[0-9]{2})");

                if (Time.Success)
                {
                    vidLength = Utils.ParseInt(Time.Groups["hours"].Value) * 3600 + Utils.ParseInt(Time.Groups["mins"].Value) * 60 + Utils.ParseInt(Time.Groups["secs"].Value) + 1;
                }
            }

            // Progress lines start with size= or frame= and carry time=. For example,
            // time=00:01:30.00 with length 180 gives 50. When the length is unknown the result is
            // 0, and any other line gives -1, which the handlers ignore.
            if (ffmpegMsg != null && (ffmpegMsg.StartsWith("size=") || ffmpegMsg.StartsWith("frame=")))
            {
                double nowTime = TimeToSeconds(ffmpegMsg.Split(new string[] { "time=" }, StringSplitOptions.RemoveEmptyEntries)[1].Split(' ')[0]);
                if (vidLength > 0)
                {
                    return 100 * (nowTime / vidLength);
                }
                else
                {
                    return 0.0;
                }
            }

            return -1;
        }

        private double TimeToSeconds(string time)
        {
            // Expects HH:MM:SS.hh and drops the hundredths; text that doesn't match gives 0.
            Match TimeMatch = Regex.Match(time, @"(?<hours>\d\d):(?<mins>\d\d):(?<seconds>\d\d)\.(\d\d)");
            if (TimeMatch.Success)
            {
                return int.Parse(TimeMatch.Groups["hours"].Value) * 3600 + int.Parse(TimeMatch.Groups["mins"].Value) * 60 + int.Parse(TimeMatch.Groups["seconds"].Value);
            }

            return 0.0;
        }

        // We might have files without size - if only 1 file have it, lets asume size of rest of files.
        private long CalcActualTotalFileSize()
        {
            // An estimated file after at least one real file counts as the mean of the real sizes
            // seen so far. Real sizes of 10 MB and 20 MB followed by an estimated third give 45
            // MB. An estimated file before any real one falls back to the plain sum.
            int actualFileCount = 0;
            long totalSize = 0;
            long actualFileTotalSize = 0;

            for (int index = 0; index < m_Files.Count; index++)
            {
                if (m_Files[index].IsFileSizeRealValue)
                {
                    totalSize += m_Files[index].FileSize;
                    actualFileTotalSize += m_Files[index].FileSize;
                    actualFileCount++;
                }
                else
                {
                    if (actualFileCount == 0)
                    {
                        return TotalFilesSize; // Cannot calc a single file
                    }
                    else
                    {
                        totalSize += actualFileTotalSize / actualFileCount;
                    }
                }
            }

            return totalSize;
        }

        /// <summary>
        /// Calculate speed and update task status
        /// </summary>
        private void UpdateProgress()
        {
            // Forced when a new speed sample is taken, so the display refreshes about every two
            // seconds even without progress.
            bool IsForceFireEvent = false;

            // Update speed every 2 seconds
            if (Stp.ElapsedMilliseconds > 2 * 1000) // Calculate speed every 2 sec
            {
                // Records the bytes and time since the last sample, then restarts the stopwatch.
                // Three samples of 1 MB in 2.1 s, 2 MB in 2.05 s and 1 MB in 2.01 s give 4096 KB /
                // 6.16 s, about 665 KB/s.
                addSpeedItem(bytesDownloaded - lastBytesDownloaded, Stp.ElapsedMilliseconds);

                Stp.Reset();
                Stp.Start();

                speed = LastBytes() / 1024.0 / (LastMS() / 1000.0);

                lastBytesDownloaded = bytesDownloaded;

                IsForceFireEvent = true;
            }

            long fileSize = CalcActualTotalFileSize();

            // The percentage is measured against the adjusted total, so early estimates can make
            // it jump as real sizes arrive.
            double per = (double)bytesDownloaded / fileSize * 100.0;

            if (m_Paused)
            {
                OnProgressChanged(new ProgressChangedEventArgs(ProgressState.Pause, per, "", m_Files[0].FileSize));
            }
            else
            {
                // if per is bigger then (0.5 + prevDigit) or every 2 sec
                if (((m_PrevPercantage + 0.5) < per) | IsForceFireEvent)
                {
                    // An event fires when the percentage exceeds the last reported value by more
                    // than half a point, or when forced by a speed sample; otherwise the call is
                    // counted as skipped.
                    OnProgressChanged(new ProgressChangedEventArgs(ProgressState.Downloading, per, Utils.SpeedtoString(speed), fileSize));
                    ProgressUpdates++;
                    m_PrevPercantage = per;
                }
                else
                {
                    ProgressSkips++;
                }
            }
        }

        /// <summary>
        /// Return size of all the last read bytes in the last X milliseconds
        /// </summary>
        /// <returns>size of all read bytes</returns>
        private long LastBytes()
        {
            // The window holds at most three samples, as addSpeedItem trims it.
            long sum = 0;
            foreach (var speedItem in lastSpeedItems)
            {
                sum += speedItem.Key;
            }

            return sum;
        }

        /// <summary>
        /// Return the milliseconds time of all the retrieved bytes in the last X milliseconds
        /// </summary>
        /// <returns>miliseconds time</returns>
        private long LastMS()
        {
            long sum = 0;
            foreach (var speedItem in lastSpeedItems)
            {
                sum += speedItem.Value;
            }

            return sum;
        }

        // Adds the bytes read in one interval of time.
        // key = bytes read, value = time of downloading
        private void addSpeedItem(long bytesRead, long elapsedMS)
        {
            // Keeps the three newest samples by dropping the oldest first.
            lastSpeedItems.Add(new KeyValuePair<long, long>(bytesRead, elapsedMS));

            while (lastSpeedItems.Count > 3)
            {
                lastSpeedItems.RemoveAt(0);
            }
        }
    }
}
