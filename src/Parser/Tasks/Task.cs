/*
 * Holds the state every job shares (address, folder, format, parser, parse result, progress flags)
 * and the events a front end listens to. TasksManager.AddTaskToQueue starts a thread that calls
 * Run. Run records that thread and calls RunTask, which subclasses may override; the base RunTask
 * only parses. A parse succeeds only when ParseUrl returns a VideoParseResult; any other result
 * marks the task Failed and raises Error. GetData and the XmlElement constructor write and read
 * the same attributes, so the tasks file can rebuild the list.
 */
using System;
using System.Threading;
using System.Xml;
using Parser.Parsers.Base;

namespace Parser.Tasks
{
    /// <summary>
    /// A job of the program: parses its address, then does its work on a thread of its
    /// TasksManager.
    /// </summary>
    public abstract class Task
    {
        protected static Random rand = new Random();

        protected string m_Url;

        protected string m_Referrer;

        protected TaskConfig m_Config;

        protected ParserBase m_Parser;

        protected TasksManager m_TasksManager;

        /// <summary>
        /// Starts as Waiting, and the XML constructor keeps it so unless the saved status was
        /// Complete or Failed; Program resumes only Waiting tasks.
        /// </summary>
        protected TaskStatus m_TaskStatus = TaskStatus.Waiting;

        protected ParseResult m_ParseResult;

        /// <summary>
        /// Set by RunTask from Parse, and false after a failed parse.
        /// </summary>
        protected bool m_ParseCompletedSucessfully;

        /// <summary>
        /// AudioTask and VideoTask set this when the chosen link's format differs from
        /// TaskConfig.Format.
        /// </summary>
        protected bool m_ConversionNeeded;

        protected bool m_IsMergingVideoAndAudioNeeded;

        protected IsMergingVideoFilesNeeded m_IsMergingVideoFilesNeeded;

        /// <summary>
        /// The base Pause only sets this flag; nothing here stops the thread.
        /// </summary>
        protected bool m_Paused;

        protected bool m_IsInQueue;

        protected double m_PrevPercantage;

        /// <summary>
        /// Run overwrites it each time, so after Resume it holds the newest thread.
        /// </summary>
        protected Thread m_TaskThread;

        /// <summary>
        /// A null path is saved as an empty string and comes back as "", not null.
        /// </summary>
        protected string m_resultFilePath;

        public event EventHandler<TaskErrorEventArgs> Error;

        public event EventHandler<ParsedFinishEventArgs> ParseFinished;

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        public event EventHandler<CompleteEventArgs> Complete;

        public event EventHandler Resumed;

        public event EventHandler ConversionStarted;

        public Guid Id { get; private set; }

        public TaskConfig Config
        {
            get { return m_Config; }
        }

        public TaskStatus Status
        {
            get { return m_TaskStatus; }
        }

        public string ResultFilePath
        {
            get { return m_resultFilePath; }
        }

        public ParseResult ParseResult
        {
            get { return m_ParseResult; }
            set { m_ParseResult = value; }
        }

        public virtual int Length
        {
            get { return 0; }
        }

        protected Task(ParserBase parser, TaskConfig config, string url, TasksManager tasksManager, string referrer)
        {
            // The XML constructor replaces this fresh Guid with the saved one.
            Id = Guid.NewGuid();
            m_Parser = parser;
            m_Config = config;
            m_Url = url;
            m_TasksManager = tasksManager;
            m_Referrer = referrer;
        }

        /// <summary>
        /// Restores a saved task. One that had not ended parses its address again.
        /// </summary>
        protected Task(XmlElement t, ParserBase parser, TasksManager tasksManager)
            : this(parser, new TaskConfig(t.GetAttribute("Dir"), t.GetAttribute("Format")) { Prefix = t.GetAttribute("Prefix") }, t.GetAttribute("Url"), tasksManager, null)
        {
            // The saved Id replaces the Guid made by the chained constructor, so a restored task
            // keeps its identity; the referrer is not saved and stays null.
            Id = new Guid(t.GetAttribute("Id"));
            m_resultFilePath = t.GetAttribute("ResultFilePath");
            // An unknown or missing Status name makes Enum.Parse throw.
            TaskStatus status = (TaskStatus)Enum.Parse(typeof(TaskStatus), t.GetAttribute("Status"));
            // Any other saved status, such as Downloading, is dropped and the field stays Waiting,
            // so the task runs again after a restart.
            if (status == TaskStatus.Complete || status == TaskStatus.Failed)
            {
                m_TaskStatus = status;
            }
        }

        public virtual XmlElement GetData(XmlDocument doc)
        {
            XmlElement element = doc.CreateElement("Task");
            // TasksManager reads Type back: "AudioTask" gives an AudioTask, and any other name
            // gives a VideoTask.
            element.SetAttribute("Type", GetType().Name);
            element.SetAttribute("Id", Id.ToString());
            element.SetAttribute("Url", m_Url);
            element.SetAttribute("Dir", m_Config.Dir);
            element.SetAttribute("Format", m_Config.Format);
            element.SetAttribute("Prefix", m_Config.Prefix);
            element.SetAttribute("Status", m_TaskStatus.ToString());
            element.SetAttribute("ResultFilePath", m_resultFilePath ?? "");
            // Only a VideoParseResult is saved, as a child element; the constructor here reads
            // attributes only.
            if (m_ParseResult is VideoParseResult)
            {
                element.AppendChild(((VideoParseResult)m_ParseResult).GetData(doc));
            }
            return element;
        }

        /// <summary>
        /// Runs on the task's thread, which TasksManager starts.
        /// </summary>
        internal void Run()
        {
            // Recorded before RunTask so that code running in it can reach its own thread.
            m_TaskThread = Thread.CurrentThread;
            RunTask();
        }

        protected virtual void RunTask()
        {
            m_ParseCompletedSucessfully = Parse();
        }

        protected virtual bool Parse()
        {
            // Each parse starts at depth 0 with no page content, so a retry after Resume fetches
            // the page anew.
            m_ParseResult = m_Parser.ParseUrl(new ParseConfig(m_Url, m_Config, null, m_Referrer, 0, null));
            // A PlaylistParserResult, or null, fails this test and counts as a failed parse.
            if (m_ParseResult is VideoParseResult)
            {
                return true;
            }
            // The status is set before OnError, so Error handlers already see Failed.
            m_TaskStatus = TaskStatus.Failed;
            OnError(new TaskErrorEventArgs(TaskErrors.ParseError));
            return false;
        }

        public virtual void Pause(bool forcePause)
        {
            // The base ignores forcePause.
            m_Paused = true;
        }

        public virtual void Resume()
        {
            m_Paused = false;
            // This queues a new thread that calls Run again, so a resumed task parses its address
            // once more.
            m_TasksManager.AddTaskToQueue(this);
        }

        protected virtual void DeleteTask()
        {
            // RemoveTask also rewrites the tasks file without this task.
            m_TasksManager.RemoveTask(this);
        }

        protected void OnError(TaskErrorEventArgs e)
        {
            // Handlers run on the calling thread, usually the task's own thread; with no handler
            // nothing happens.
            Error?.Invoke(this, e);
        }

        protected void OnParseFinished(ParsedFinishEventArgs e)
        {
            ParseFinished?.Invoke(this, e);
        }

        protected void OnProgressChanged(ProgressChangedEventArgs e)
        {
            ProgressChanged?.Invoke(this, e);
        }

        protected void OnComplete(CompleteEventArgs e)
        {
            Complete?.Invoke(this, e);
        }

        protected void FireResumeEvent()
        {
            Resumed?.Invoke(this, EventArgs.Empty);
        }

        protected void FireConversionStartedEvent()
        {
            ConversionStarted?.Invoke(this, EventArgs.Empty);
        }
    }
}
