// Stand-in for M-Files' Vault Application Framework task queues (not the real product): queued tasks with activation
// times, processed one at a time by RunDueTasks (the host also calls it from a timer); broadcasts go to every server
// (task manager) on the same vault, the sender included. Directives travel as JSON, as they would through the vault.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using MFiles.VAF.Configuration.Logging;
using MFilesAPI;
using Newtonsoft.Json;

namespace MFiles.VAF.AppTasks
{
    /// <summary>
    /// Keeps task queues in memory per TaskManager. The constructor uses reflection to find
    /// queue-ID constants marked TaskQueue and the methods marked as task or broadcast processors
    /// on the application, then adds the manager to a static list. AddTask and SendBroadcast store
    /// entries that hold the directive as JSON. SendBroadcast stores one entry on each registered
    /// manager for the same vault GUID, the sender included. RunDueTasks, under runLock, repeatedly
    /// takes the first waiting entry whose activation time has passed, marks it in progress and
    /// processes it. Processing deserializes the directive into the processor's generic type and
    /// invokes the processor, then marks the entry completed and raises Completed; on an error it
    /// marks the entry failed and logs it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class TaskQueueAttribute : Attribute
    {
        public MFTaskQueueProcessingBehavior Behavior { get; set; }
        /// <summary>
        /// Neither this nor Behavior is read here, so entries run one at a time in list order,
        /// whereas the VAF uses them to decide how a queue's tasks are processed.
        /// </summary>
        public int MaxConcurrency { get; set; } = 1;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public abstract class ProcessorAttributeBase : Attribute
    {
        protected ProcessorAttributeBase(string queueId, string taskType)
        {
            QueueId = queueId;
            TaskType = taskType;
        }

        public string QueueId { get; }
        public string TaskType { get; }
    }

    public class TaskProcessorAttribute : ProcessorAttributeBase
    {
        public TaskProcessorAttribute(string queueId, string taskType) : base(queueId, taskType) { }
    }

    public class BroadcastProcessorAttribute : ProcessorAttributeBase
    {
        public BroadcastProcessorAttribute(string queueId, string taskType) : base(queueId, taskType) { }
    }

    [DataContract]
    public class TaskDirective { }

    [DataContract]
    public class BroadcastDirective : TaskDirective
    {
        [DataMember] public string GeneratedFromGuid { get; set; }
        [DataMember] public string GeneratedFromMachineName { get; set; }
    }

    public class TaskInfo<TDirective> where TDirective : TaskDirective
    {
        public string TaskId { get; internal set; }
        public string QueueId { get; internal set; }
        public string TaskType { get; internal set; }
        public MFTaskState State { get; internal set; }
        public DateTime ActivationTimestamp { get; internal set; }
        public TDirective Directive { get; internal set; }
    }

    public interface ITaskProcessingJob<TDirective> where TDirective : TaskDirective
    {
        TDirective Directive { get; }
        /// <summary>Raised after the processor has returned without an exception.</summary>
        event EventHandler Completed;
    }

    public interface IBroadcastProcessingJob<TDirective> where TDirective : TaskDirective
    {
        IList<TaskInfo<TDirective>> Messages { get; }
    }

    public class TaskQuery
    {
        private string queue, type;
        private readonly List<MFTaskState> states = new List<MFTaskState>();

        public TaskQuery Queue(string queueId) { queue = queueId; return this; }
        public TaskQuery TaskType(string taskType) { type = taskType; return this; }
        public TaskQuery TaskState(MFTaskState state) { states.Add(state); return this; }

        public List<TaskInfo<T>> FindTasks<T>(TaskManager taskManager) where T : TaskDirective =>
            taskManager.Snapshot().Where(t => !t.Broadcast && (queue == null || t.QueueId == queue) && (type == null || t.TaskType == type)
                && (states.Count == 0 || states.Contains(t.State))).Select(t => t.ToInfo<T>()).ToList();
    }

    public class TaskManager
    {
        private static readonly List<TaskManager> Servers = new List<TaskManager>();
        private readonly ILogger logger = LogManager.GetLogger(typeof(TaskManager));
        private readonly object application;
        private readonly string vaultGuid;
        private readonly Dictionary<string, TaskQueueAttribute> queues = new Dictionary<string, TaskQueueAttribute>();
        private readonly Dictionary<(string, string, bool), MethodInfo> processors = new Dictionary<(string, string, bool), MethodInfo>();
        private readonly List<Entry> tasks = new List<Entry>();
        private readonly object runLock = new object();

        internal TaskManager(object application, Vault vault)
        {
            this.application = application;
            vaultGuid = vault.GetGUID();
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;
            foreach (FieldInfo f in application.GetType().GetFields(all))
                if (f.IsLiteral && f.GetCustomAttribute<TaskQueueAttribute>() is TaskQueueAttribute q)
                    queues[(string)f.GetRawConstantValue()] = q;
            foreach (MethodInfo m in application.GetType().GetMethods(all))
                if (m.GetCustomAttribute<ProcessorAttributeBase>() is ProcessorAttributeBase p)
                    processors[(p.QueueId, p.TaskType, p is BroadcastProcessorAttribute)] = m;
            lock (Servers) Servers.Add(this);
        }

        public string ServerId { get; } = Guid.NewGuid().ToString();

        /// <summary>
        /// The vault argument is ignored, and the task lives only in this manager's memory, whereas
        /// the VAF stores it in the vault's task queue.
        /// </summary>
        public string AddTask(Vault vault, string queueId, string taskType, TaskDirective directive = null, DateTime? activationTimestamp = null)
        {
            logger.Info($"Task {queueId}/{taskType} queued for {activationTimestamp?.ToLocalTime() ?? DateTime.Now:yyyy-MM-dd HH:mm:ss}.");
            return Enqueue(queueId, taskType, JsonConvert.SerializeObject(directive ?? new TaskDirective()), activationTimestamp, false);
        }

        public void CancelWaitingTask(Vault vault, string taskId)
        {
            lock (tasks)
            {
                Entry e = tasks.FirstOrDefault(t => t.TaskId == taskId) ?? throw new ArgumentException($"No task {taskId}.");
                if (e.State != MFTaskState.MFTaskStateWaiting)
                    throw new InvalidOperationException($"The task {taskId} is not waiting ({e.State}).");
                e.State = MFTaskState.MFTaskStateCanceled;
            }
        }

        public void SendBroadcast(Vault vault, string queueId, string taskType, BroadcastDirective directive = null)
        {
            CheckQueue(queueId);
            directive ??= new BroadcastDirective();
            directive.GeneratedFromGuid = ServerId;
            directive.GeneratedFromMachineName ??= Environment.MachineName;
            string json = JsonConvert.SerializeObject(directive);
            List<TaskManager> servers;
            lock (Servers) servers = Servers.Where(s => s.vaultGuid == vaultGuid).ToList();
            foreach (TaskManager server in servers)
                server.Enqueue(queueId, taskType, json, null, true);
        }

        /// <summary>Runs the waiting tasks and broadcasts whose activation time has come, one at a time.</summary>
        internal void RunDueTasks()
        {
            lock (runLock)
            {
                while (true)
                {
                    Entry e;
                    lock (tasks)
                    {
                        e = tasks.FirstOrDefault(t => t.State == MFTaskState.MFTaskStateWaiting && t.Activation <= DateTime.UtcNow);
                        if (e == null)
                            return;
                        e.State = MFTaskState.MFTaskStateInProgress;
                    }
                    Process(e);
                }
            }
        }

        internal bool TryRunDueTasks()
        {
            if (!System.Threading.Monitor.TryEnter(runLock))
                return false;
            try { RunDueTasks(); }
            finally { System.Threading.Monitor.Exit(runLock); }
            return true;
        }

        internal void Unregister()
        {
            lock (Servers) Servers.Remove(this);
        }

        internal List<Entry> Snapshot()
        {
            lock (tasks) return tasks.ToList();
        }

        private void CheckQueue(string queueId)
        {
            if (!queues.ContainsKey(queueId))
                throw new ArgumentException($"The task queue \"{queueId}\" is not declared with [TaskQueue].");
        }

        private string Enqueue(string queueId, string taskType, string json, DateTime? activation, bool broadcast)
        {
            CheckQueue(queueId);
            var e = new Entry
            {
                TaskId = Guid.NewGuid().ToString(), QueueId = queueId, TaskType = taskType, Json = json, Broadcast = broadcast,
                State = MFTaskState.MFTaskStateWaiting, Activation = activation?.ToUniversalTime() ?? DateTime.UtcNow
            };
            lock (tasks) tasks.Add(e);
            return e.TaskId;
        }

        private void Process(Entry e)
        {
            string what = $"{(e.Broadcast ? "broadcast" : "task")} {e.QueueId}/{e.TaskType}";
            try
            {
                if (!processors.TryGetValue((e.QueueId, e.TaskType, e.Broadcast), out MethodInfo m))
                    throw new InvalidOperationException("No processor is declared for it.");
                Type directiveType = m.GetParameters()[0].ParameterType.GetGenericArguments()[0];
                var job = (IJob)typeof(TaskManager).GetMethod(nameof(MakeJob), BindingFlags.NonPublic | BindingFlags.Static)
                    .MakeGenericMethod(directiveType).Invoke(null, new object[] { e });
                m.Invoke(application, new object[] { job });
                e.State = MFTaskState.MFTaskStateCompleted;
                job.RaiseCompleted();
            }
            catch (Exception x)
            {
                if (e.State == MFTaskState.MFTaskStateInProgress)
                    e.State = MFTaskState.MFTaskStateFailed;
                logger.Error($"Processing the {what} failed: {(x is TargetInvocationException t ? t.InnerException : x)}");
            }
        }

        private static IJob MakeJob<T>(Entry e) where T : TaskDirective => new Job<T>(e.ToInfo<T>());

        internal class Entry
        {
            public string TaskId, QueueId, TaskType, Json;
            public bool Broadcast;
            public MFTaskState State;
            public DateTime Activation;

            public TaskInfo<T> ToInfo<T>() where T : TaskDirective => new TaskInfo<T>
            {
                TaskId = TaskId, QueueId = QueueId, TaskType = TaskType, State = State, ActivationTimestamp = Activation,
                Directive = JsonConvert.DeserializeObject<T>(Json)
            };
        }

        private interface IJob
        {
            void RaiseCompleted();
        }

        private sealed class Job<T> : IJob, ITaskProcessingJob<T>, IBroadcastProcessingJob<T> where T : TaskDirective
        {
            public Job(TaskInfo<T> info)
            {
                Directive = info.Directive;
                // Each job here carries exactly one message, whereas the VAF can hand a broadcast
                // processor several messages at once.
                Messages = new List<TaskInfo<T>> { info };
            }

            public T Directive { get; }
            public IList<TaskInfo<T>> Messages { get; }
            public event EventHandler Completed;
            public void RaiseCompleted() => Completed?.Invoke(this, EventArgs.Empty);
        }
    }
}
