/*
 * Reads the options, builds the ParserManager and TasksManager, and then takes one of three paths.
 * With no input it reruns the saved tasks that are still Waiting; for a list address it prints the
 * list's videos and returns; otherwise it creates one AudioTask or VideoTask. Watch attaches
 * console output to a task's events before the task starts. Run polls the tasks while a background
 * thread reads p, r and q. Main returns 0 when every task completed or a list was printed, 2 when
 * there is no input and nothing to resume, and 1 in any other case.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using AuthenticationManager;
using Core;
using Parser;
using Parser.Parsers;
using Parser.Parsers.Base;
using Parser.Parsers.YouTubeSearch;
using Parser.Tasks;

namespace Downloader
{
    /// <summary>
    /// The start: Downloader [--format F] [--dir D] [--itunes] [--search] [--online] ADDRESS or WORDS
    /// or LOCAL FILE. With no argument it resumes the saved unfinished tasks. While it runs, a typed
    /// p pauses, r resumes and q pauses and quits.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Matched against the lowercased --format value; a format not listed here gives a
        /// VideoTask.
        /// </summary>
        private static readonly string[] AudioFormats = { "mp3", "m4a", "aac", "ogg", "wav", "flac", "opus" };

        /// <summary>
        /// Written by the key thread and read by Run's polling loop; once true, both loops stop.
        /// </summary>
        private static bool quit;

        static int Main(string[] args)
        {
            string format = "mp4";
            string dir = Environment.CurrentDirectory;
            bool itunes = false;
            bool search = false;
            string input = "";
            // An option whose value is missing, such as a trailing --format, fails its own test
            // and falls to the else branch, so it becomes part of the input.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--format" && i + 1 < args.Length)
                {
                    // Lowercased so that "MP3" still matches AudioFormats.
                    format = args[++i].ToLower();
                }
                else if (args[i] == "--dir" && i + 1 < args.Length)
                {
                    // Resolved against the current folder, so a relative --dir stays valid for
                    // task threads.
                    dir = Path.GetFullPath(args[++i]);
                }
                else if (args[i] == "--itunes")
                {
                    itunes = true;
                }
                else if (args[i] == "--search")
                {
                    search = true;
                }
                else if (args[i] == "--online")
                {
                    // Set before the ParserManager is built, which is given the same value.
                    ParserBase.Online = true;
                }
                else
                {
                    // Other arguments are joined with single spaces, so funny and cats give "funny
                    // cats"; Trim removes the leading space added before the first one.
                    input = (input + " " + args[i]).Trim();
                }
            }

            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                // DownloadTask.extraData is added to the logged exception before the process exits
                // with 1.
                CoreManager.Instance.AddError(e.ExceptionObject + Environment.NewLine + DownloadTask.extraData, 100);
                Console.WriteLine("Unexpected error, written to the error log: " + ((Exception)e.ExceptionObject).Message);
                Environment.Exit(1);
            };
            // Raises the per-host HTTP connection limit of ServicePointManager so that parallel
            // requests do not queue.
            ServicePointManager.DefaultConnectionLimit = 100;
            string tasksFile = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Downloader\tasks.xml";
            // The folder must exist before TasksManager saves to tasks.xml.
            Directory.CreateDirectory(Path.GetDirectoryName(tasksFile));
            ParserManager parserManager = new ParserManager(new CookieAdder(), null, null, null, null, null, null, ParserBase.Online);
            TasksManager tasksManager = new TasksManager(parserManager, tasksFile);

            if (input == "")
            {
                // Complete and Failed tasks stay in the file but are not rerun.
                Task[] unfinished = tasksManager.Tasks.Where(t => t.Status == TaskStatus.Waiting).ToArray();
                if (unfinished.Length == 0)
                {
                    Console.WriteLine("Usage: Downloader [--format F] [--dir D] [--itunes] [--search] [--online] ADDRESS or WORDS or LOCAL FILE");
                    return 2;
                }
                foreach (Task task in unfinished)
                {
                    // Handlers are attached before the thread starts, so no early event is missed.
                    Watch(task, itunes);
                    tasksManager.AddTaskToQueue(task);
                }
                return Run(tasksManager, unfinished);
            }

            // With --search, any input no site parser takes goes to YouTube search; otherwise
            // GetParser picks conversion for an existing file and falls back to download-by-name.
            ParserBase parser = search ? parserManager.GetParserForUrl(input, parserManager.GetYouTubeSearchResultParser()) : tasksManager.GetParser(input);
            // Search words and local paths are kept as typed; only web addresses pass through
            // FixUrl.
            string url = parser is DownloadByNameParser || parser is ConversionParser || parser is YouTubeSearchResultParser ? input : ParserManager.FixUrl(input);
            // Lists are only printed, never downloaded.
            if (parser.IsPlaylist(url))
            {
                // as gives null when the parser returned something other than a list.
                PlaylistParserResult list = parser.ParseUrl(new ParseConfig(url, new TaskConfig(dir, format))) as PlaylistParserResult;
                if (list == null)
                {
                    Console.WriteLine("Not a list: " + url);
                    return 1;
                }
                if (list.Videos.Count == 0)
                {
                    Console.WriteLine("Nothing found: " + url);
                    return 1;
                }
                Console.WriteLine(list.Title);
                foreach (PlaylistVideo video in list.Videos)
                {
                    // Tab-separated columns: title, address, length and author.
                    Console.WriteLine(video.Title + "\t" + video.VideoUrl + "\t" + video.Length + "\t" + video.Author);
                }
                return 0;
            }
            // Checked before any task exists, so an unsupported format leaves the tasks file
            // untouched.
            if (!parser.IsFormatSupported(format))
            {
                Console.WriteLine(parser.GetSource() + " gives no " + format);
                return 1;
            }

            TaskConfig config = new TaskConfig(dir, format);
            Task newTask = AudioFormats.Contains(format) ? (Task)new AudioTask(parser, config, url, tasksManager, null) : new VideoTask(parser, config, url, tasksManager, null);
            Watch(newTask, itunes);
            // AddTask records the task and starts its thread through AddTaskToQueue.
            tasksManager.AddTask(newTask);
            return Run(tasksManager, new[] { newTask });
        }

        private static void Watch(Task task, bool itunes)
        {
            task.ParseFinished += (s, e) => Console.WriteLine("Parsed: " + e.ParseResult.Title);
            task.ProgressChanged += (s, e) => Console.WriteLine(e.State + " " + e.Percentage.ToString("0.0") + "% " + e.Speed);
            task.Error += (s, e) => Console.WriteLine("Error: " + e.Error + (task.ParseResult != null && task.ParseResult.AuthenticationNeededReason != AuthenticationNeededReason.None ? " (" + task.ParseResult.AuthenticationNeededReason + ")" : ""));
            task.Complete += (s, e) =>
            {
                Console.WriteLine("Complete: " + e.FilePath);
                if (itunes)
                {
                    new ItunesExporterThread(task).StartExportingAsync();
                }
            };
        }

        /// <summary>
        /// Reads p, r and q from the console until the tasks end or q is typed.
        /// </summary>
        private static int Run(TasksManager tasksManager, Task[] tasks)
        {
            // Each typed line acts on every task. q pauses with forcePause true and then sets
            // quit; the end of input stops reading but not the waiting loop.
            Thread keys = new Thread(() =>
            {
                string line;
                while (!quit && (line = Console.ReadLine()) != null)
                {
                    foreach (Task task in tasks)
                    {
                        if (line == "p" || line == "q")
                        {
                            task.Pause(line == "q");
                        }
                        else if (line == "r")
                        {
                            task.Resume();
                        }
                    }
                    quit = line == "q";
                }
            });
            // A background thread blocked in ReadLine does not keep the process alive once Main
            // returns.
            keys.IsBackground = true;
            keys.Start();
            // Polls every 200 ms until quit or until each task is Complete or Failed.
            while (!quit && tasks.Any(t => t.Status != TaskStatus.Complete && t.Status != TaskStatus.Failed))
            {
                Thread.Sleep(200);
            }
            // Joins every task thread still alive, even after q, so the final save sees their last
            // state.
            tasksManager.WaitForAll();
            tasksManager.SaveAllTasks(false);
            // A quit or any failed or unfinished task gives 1.
            return tasks.All(t => t.Status == TaskStatus.Complete) ? 0 : 1;
        }
    }
}
