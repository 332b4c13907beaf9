using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Parser.Parsers.Base;

namespace Parser.Tasks
{
    /// <summary>
    /// Runs each task on its own thread, lets only so many download or convert at once, and
    /// keeps the tasks in the tasks file.
    /// </summary>
    public class TasksManager
    {
        private const int MaxDownloads = 2;

        private const int MaxConversions = 1;

        private readonly ParserManager parserManager;

        private readonly string tasksFile;

        private readonly object syncRoot = new object();

        private readonly List<Task> downloading = new List<Task>();

        private readonly List<Task> converting = new List<Task>();

        private readonly List<Task> waitingToDownload = new List<Task>();

        private readonly List<Task> waitingToConvert = new List<Task>();

        private readonly List<Thread> threads = new List<Thread>();

        public List<Task> Tasks { get; } = new List<Task>();

        /// <summary>
        /// Reads back the tasks that the tasks file holds; each gets its parser from the
        /// ParserManager.
        /// </summary>
        public TasksManager(ParserManager parserManager, string tasksFile)
        {
            this.parserManager = parserManager;
            this.tasksFile = tasksFile;
            if (File.Exists(tasksFile))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(tasksFile);
                foreach (XmlElement t in doc.DocumentElement.ChildNodes)
                {
                    ParserBase parser = GetParser(t.GetAttribute("Url"));
                    Tasks.Add(t.GetAttribute("Type") == typeof(AudioTask).Name ? (Task)new AudioTask(t, parser, this) : new VideoTask(t, parser, this));
                }
            }
        }

        /// <summary>
        /// The parser for what the user gave: a local file, a web address or words to search for.
        /// </summary>
        public ParserBase GetParser(string input)
        {
            if (File.Exists(input))
            {
                return parserManager.GetConversionParser();
            }
            return parserManager.GetParserForUrl(input, parserManager.GetDownloadByNameParser());
        }

        public void AddTask(Task task)
        {
            lock (syncRoot)
            {
                Tasks.Add(task);
            }
            AddTaskToQueue(task);
        }

        internal void RemoveTask(Task task)
        {
            lock (syncRoot)
            {
                Tasks.Remove(task);
            }
            SaveAllTasks(false);
        }

        /// <summary>
        /// Starts the task's RunTask on a thread of its own.
        /// </summary>
        public void AddTaskToQueue(Task task)
        {
            Thread thread = new Thread(() =>
            {
                try
                {
                    task.Run();
                }
                finally
                {
                    TaskEnded(task);
                }
            });
            thread.IsBackground = true;
            lock (syncRoot)
            {
                threads.RemoveAll(t => !t.IsAlive);
                threads.Add(thread);
            }
            thread.Start();
        }

        /// <summary>
        /// True when the task must wait because enough downloads already run; it is started
        /// again when one ends.
        /// </summary>
        internal bool AddTaskToDownloadingQueueIfNeeded(Task task)
        {
            return MustWait(task, downloading, waitingToDownload, MaxDownloads);
        }

        /// <summary>
        /// True when the task must wait because enough conversions already run; it is started
        /// again when one ends.
        /// </summary>
        internal bool AddTaskToConvertingQueueIfNeeded(Task task)
        {
            lock (syncRoot)
            {
                downloading.Remove(task);
                StartWaiting(downloading, waitingToDownload, MaxDownloads);
            }
            return MustWait(task, converting, waitingToConvert, MaxConversions);
        }

        private bool MustWait(Task task, List<Task> running, List<Task> waiting, int max)
        {
            lock (syncRoot)
            {
                if (running.Contains(task))
                {
                    return false;
                }
                if (running.Count >= max)
                {
                    waiting.Add(task);
                    return true;
                }
                running.Add(task);
                return false;
            }
        }

        private void TaskEnded(Task task)
        {
            lock (syncRoot)
            {
                downloading.Remove(task);
                converting.Remove(task);
                StartWaiting(downloading, waitingToDownload, MaxDownloads);
                StartWaiting(converting, waitingToConvert, MaxConversions);
            }
            SaveAllTasks(false);
        }

        private void StartWaiting(List<Task> running, List<Task> waiting, int max)
        {
            if (waiting.Count > 0 && running.Count < max)
            {
                Task next = waiting[0];
                waiting.RemoveAt(0);
                running.Add(next);
                AddTaskToQueue(next);
            }
        }

        /// <summary>
        /// Waits until no task's thread runs.
        /// </summary>
        public void WaitForAll()
        {
            while (true)
            {
                Thread thread;
                lock (syncRoot)
                {
                    thread = threads.Find(t => t.IsAlive);
                }
                if (thread == null)
                {
                    return;
                }
                thread.Join();
            }
        }

        /// <summary>
        /// Writes every task's GetData to the tasks file.
        /// </summary>
        public void SaveAllTasks(bool fromRunningTask)
        {
            lock (syncRoot)
            {
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("Tasks");
                doc.AppendChild(root);
                foreach (Task task in Tasks)
                {
                    root.AppendChild(task.GetData(doc));
                }
                doc.Save(tasksFile + ".tmp");
                File.Copy(tasksFile + ".tmp", tasksFile, true);
                File.Delete(tasksFile + ".tmp");
            }
        }
    }
}
