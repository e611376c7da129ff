/*
 * Runs a minute-resolution task scheduler. A one-second timer converts the current time into the
 * configured time zone and processes each new minute once and in order, catching up at most five
 * missed minutes. For each minute it fires the time triggers whose Test matches; event triggers
 * fire from the reflected events they subscribe to. Every firing reaches Key_Fired, which builds a
 * dictionary of event data and walks the trigger's enabled tasks by Order. It binds each parameter
 * from its mapping, expanding {@Name} placeholders, and invokes the method registered in
 * ScheduleMethods by reflection. Triggers live in ScheduleData and persist to two JSON files.
 * PostInit must run before any firing, and AvailableTriggers and the providers must be filled
 * before LoadSchedule.
 */
using ModuleShared;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.RegularExpressions;
using static SylaLor.ExtensionMethods;
namespace SylaLor {
    public partial class Scheduler : IDisposable {
        private readonly ModuleShared.ILogger log;
        /// <summary>
        /// Supplies the time zone id, the per-minute offset in seconds and the Suspended flag.
        /// Key_Fired checks Suspended on every firing.
        /// </summary>
        private readonly Config config;
        /// <summary>
        /// Supplies the instance name and id to the global event data, and the licence check that
        /// LoadSchedule uses for the IsPro flag.
        /// </summary>
        private readonly ModuleShared.IAMPInstanceInfo info;
        /// <summary>
        /// Used only to push "schedulemodified" when a running task that was monitored in the
        /// background ends in a state other than Complete.
        /// </summary>
        private readonly ModuleShared.IPluginMessagePusher messagePusher;

        /// <summary>
        /// A list of all of our events that trigger tasks.
        /// </summary>
        internal List<EventTrigger> AvailableTriggers { get; set; }

        /// <summary>
        /// A list of all the scheduled triggers we are aware of.
        /// </summary>
        internal ConcurrentDictionary<Guid, ScheduleTrigger> ScheduleData;

        /// <summary>
        /// A list of all the methods we can schedule as tasks.
        /// </summary>
        internal ConcurrentDictionary<string, ScheduleMethodInfo> ScheduleMethods;

        /// <summary>
        /// Triggered when a new minute begins.
        /// </summary>
        public event EventHandler<EventArgs> IntervalTick;
        /// <summary>
        /// Created by Start with a one-second period and disposed by Dispose. Each callback goes to
        /// TimerTick.
        /// </summary>
        private Timer intervalTimer;
        /// <summary>
        /// The last minute handed to RunMinute, in scheduler time with seconds zeroed. It stays
        /// null until the first tick, which tells TimerTick not to back-fill.
        /// </summary>
        private DateTime? _lastMinuteRun = null;
        private int _tickRunning = 0; // 0 = not running, 1 = running; interlocked to guard against overlapping runs
        private bool disposed = false;
        /// <summary>
        /// Assigned in PostInit. GetGlobalEventData dereferences it on every firing, so PostInit
        /// has to run before any trigger fires.
        /// </summary>
        private ModuleShared.IApplicationWrapper app;
        /// <summary>
        /// Null when the application does not implement IHasSimpleUserList. GetGlobalEventData then
        /// reports 0 for MaxUsers and UserCount.
        /// </summary>
        private ModuleShared.IHasSimpleUserList userList;
        /// <summary>
        /// Resolved once in Start. Until then NowAsServerTime falls back to UTC.
        /// </summary>
        private TimeZoneInfo _schedulerTimeZone;
        /// <summary>
        /// Read only by SeedDefaultSchedules, which runs only when LoadSchedule finds neither
        /// schedule file.
        /// </summary>
        private readonly List<ModuleShared.IDefaultScheduleProvider> _defaultScheduleProviders = new();

        /// <summary>
        /// Only stores the dependencies and creates empty collections. Nothing runs until Start is
        /// called.
        /// </summary>
        public Scheduler(ModuleShared.ILogger log, Config config, ModuleShared.IAMPInstanceInfo info, ModuleShared.IPluginMessagePusher messagePusher) {
            this.log = log;
            this.config = config;
            this.info = info;
            this.messagePusher = messagePusher;
            AvailableTriggers = new List<EventTrigger>();
            ScheduleData = new ConcurrentDictionary<Guid, ScheduleTrigger>();
            ScheduleMethods = new ConcurrentDictionary<string, ScheduleMethodInfo>();
        }

        /// <summary>
        /// Casts the application to the optional user-list interface once, so each firing does not
        /// repeat the cast.
        /// </summary>
        public void PostInit(ModuleShared.IApplicationWrapper app) {
            this.app = app;
            userList = app as ModuleShared.IHasSimpleUserList;
        }

        /// <summary>
        /// A provider must be registered before LoadSchedule to take part in seeding. Registering
        /// the same provider twice seeds its schedules twice.
        /// </summary>
        public void RegisterDefaultScheduleProvider(ModuleShared.IDefaultScheduleProvider provider)
        {
            _defaultScheduleProviders.Add(provider);
        }

        /// <summary>
        /// With a due time of zero, the first TimerTick runs at once on a thread-pool thread and
        /// then every second.
        /// </summary>
        public void Start() {
            _schedulerTimeZone = GetSchedulerTimeZone();
            intervalTimer = new(TimerTick, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
            log.Debug("Scheduler tick started.");
        }

        /// <summary>
        /// Both lookup failures fall back to UTC with an error logged. Any other exception from
        /// FindSystemTimeZoneById, such as the ArgumentNullException for a null id, propagates out
        /// of Start.
        /// </summary>
        private TimeZoneInfo GetSchedulerTimeZone()
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(config.Global.AMP.SchedulerTimezoneId);
            }
            catch (TimeZoneNotFoundException)
            {
                log.Error($"Scheduler timezone ID '{config.Global.AMP.SchedulerTimezoneId}' not found. Defaulting to UTC.");
                return TimeZoneInfo.Utc;
            }
            catch (InvalidTimeZoneException)
            {
                log.Error($"Scheduler timezone ID '{config.Global.AMP.SchedulerTimezoneId}' is invalid. Defaulting to UTC.");
                return TimeZoneInfo.Utc;
            }
        }

        // Start: Get Available Triggers and Tasks
        /// <summary>
        /// Add a method with a ScheduleableTask attribute, to the list of available task methods. A ScheduleTrigger can call this method when it fires.
        /// You can call it to support running additional methods as Tasks.
        /// </summary>
        /// <param name="baseClass">The class that containsthe task method</param>
        /// <param name="method">A reference to the MethodInfo for the task method.</param>
        /// <param name="baseTask">The ScheduleableTask attribute for the task method.</param>
        public void AddSchedulableMethod(object baseClass, MethodInfo method, ModuleShared.ScheduleableTaskAttribute baseTask, bool hidden = false) {
            // The declaring type's namespace serves as the plugin name, both in the registry key
            // and in the fallback description.
            var plugin = method.DeclaringType.Namespace;
            // Prefer the attribute's Description; otherwise fall back to a generic string.
            string desc = baseTask.Description;
            // The registry key has the form "Event.<namespace>.<method>". A method Restart in
            // namespace A.B becomes "Event.A.B.Restart". Task definitions refer to tasks by this
            // key through TaskMethodName.
            string TaskName = "Event." + plugin + "." + method.Name;

            // Covers both null and empty descriptions.
            desc = string.IsNullOrEmpty(desc) ? $"The {method.Name} method from the {plugin} plugin" : desc;
            // True for a RunningTask return and for Task<T>, whose base type is Task. A plain Task
            // return gives false, because typeof(Task).BaseType is object.
            var canWait = (method.ReturnType == typeof(ModuleShared.RunningTask) || method.ReturnType.BaseType == typeof(Task));


            // A type name that ends in "app", in any case, loses those three characters:
            // "MinecraftApp" gives "Minecraft", and a type named "App" gives an empty category.
            // Any other type name gives "General".
            var defaultCat = method.DeclaringType.Name.EndsWith("app", StringComparison.InvariantCultureIgnoreCase) ? method.DeclaringType.Name[..^3] : "General";
            // A non-null Category on the attribute always wins over the derived default.
            var category = baseTask.Category ?? defaultCat;

            var type = method.DeclaringType;

            // Optional — without a delegate the task is always available
            Func<object, bool> taskAvailableDelegate = null;
            // The named method is looked up only among the declaring type's static methods, public
            // or not. If no method has that name, the delegate stays null and the task counts as
            // always available. A method whose signature does not fit Func<object, bool> makes
            // CreateDelegate throw out of this call.
            if (!string.IsNullOrEmpty(baseTask.TaskAvailableDelegateName))
            {
                var flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                var taskMethod = type.GetMethod(baseTask.TaskAvailableDelegateName, flags);
                if (taskMethod != null)
                {
                    taskAvailableDelegate = (Func<object, bool>)Delegate.CreateDelegate(typeof(Func<object, bool>), taskMethod);
                }
            }

            // Resolved the same way as the availability delegate. Consumes reads it to mark
            // parameters as locked in the UI data.
            Func<object, IReadOnlyDictionary<string, ModuleShared.LockedParamInfo>>? lockedParamsDelegate = null;
            if (!string.IsNullOrEmpty(baseTask.LockedParamsDelegateName))
            {
                var flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                var lockInfoMethod = type.GetMethod(baseTask.LockedParamsDelegateName, flags);
                if (lockInfoMethod != null)
                {
                    lockedParamsDelegate = (Func<object, IReadOnlyDictionary<string, ModuleShared.LockedParamInfo>>)Delegate.CreateDelegate(typeof(Func<object, IReadOnlyDictionary<string, ModuleShared.LockedParamInfo>>), lockInfoMethod);
                }
            }

            // Resolved the same way. ScheduleMethodInfo.Notice calls it on every read.
            Func<object, string>? noticeDelegate = null;
            if (!string.IsNullOrEmpty(baseTask.TaskNoticeDelegateName))
            {
                var flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                var noticeMethod = type.GetMethod(baseTask.TaskNoticeDelegateName, flags);
                if (noticeMethod != null)
                {
                    noticeDelegate = (Func<object, string>)Delegate.CreateDelegate(typeof(Func<object, string>), noticeMethod);
                }
            }

            // Context is the instance the method is invoked on, so each registered method is bound
            // to the object passed as baseClass.
            ScheduleMethodInfo taskInfo = new() {
                Method = method,
                Name = TaskName,
                DisplayName = method.Name,
                Category = category,
                Description = desc,
                Context = baseClass,
                Hidden = hidden,
                TaskAvailableDelegate = taskAvailableDelegate,
                CanBeWaited = canWait,
                DisplayFormat = baseTask.DisplayFormat,
                BaseTask = baseTask,
                LockedParamsDelegate = lockedParamsDelegate,
                NoticeDelegate = noticeDelegate
            };
            // TryAdd keeps the first registration for a key. A later method with the same
            // namespace and name is dropped, although the log line below is still written.
            ScheduleMethods.TryAdd(TaskName, taskInfo);
            log.Developer($"{plugin} registered task {method.Name}");
        }

        /// <summary>
        /// Run the trigger and all its tasks immediately.
        /// </summary>
        public ModuleShared.ActionResult RunImmediately(Guid TriggerId)
        {
            // An unknown id is the only case that returns a failure result.
            if (!ScheduleData.TryGetValue(TriggerId, out var trigger)) return ModuleShared.ActionResult.FailureReason("No such trigger with this ID.");

            // Time triggers get the current scheduler time, seconds included, as their event data.
            // A disabled trigger returns from Fire without running, yet Success is still returned,
            // as it is for a trigger of any other type, which matches no branch.
            if (trigger is TimeIntervalTrigger timeIntervalTrigger) {
                timeIntervalTrigger.Fire(this, new TimeTriggerEventArgs(NowAsServerTime));
            } else if (trigger is SpecificTimeTrigger specificTimeTrigger) {
                specificTimeTrigger.Fire(this, new TimeTriggerEventArgs(NowAsServerTime));
            } else if (trigger is EventTrigger eventTrigger) {
                eventTrigger.Fire(this, EventArgs.Empty);
            }
            return ModuleShared.ActionResult.Success;
        }
        /// <summary>
        /// Gives the wall-clock time in the scheduler's zone, which is the frame that Test and the
        /// minute bookkeeping compare against.
        /// </summary>
        private DateTime NowAsServerTime {
            get {
                return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _schedulerTimeZone ?? TimeZoneInfo.Utc);
            }
        }

        // Catch-up loop: one tick per minute, in order, no duplicates.
        private void TimerTick(object state) {
            // Guard against overlapping runs: TimerTick fires every 1s via System.Threading.Timer.
            // If a previous run is still executing, skip this invocation rather than running again.
            if (Interlocked.CompareExchange(ref _tickRunning, 1, 0) != 0) {
                log.Developer("Scheduler tick skipped — previous tick still running.");
                return;
            }
            try {
                // Read once per tick, so every comparison below uses the same instant.
                var now = NowAsServerTime;
                // Truncates to the whole minute: 14:07:42.5 becomes 14:07:00. Ticks within the
                // same minute therefore yield equal values.
                var minute = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);

                // The first tick after Start runs only the current minute, not minutes that passed
                // before the scheduler started.
                if (_lastMinuteRun == null) {
                    // First tick after start: pin the anchor to the current minute; don't
                    // back-fill minutes that elapsed before the scheduler started.
                    _lastMinuteRun = minute;
                    RunMinute(minute);
                    return;
                }

                // pending is always the minute right after the last one processed.
                var pending = _lastMinuteRun.Value.AddMinutes(1);
                // Strictly more than five minutes: with the last run at 14:00, a tick at 14:05
                // catches up 14:01 to 14:05, but at 14:06 only 14:06 runs. A spring-forward hour
                // in the scheduler zone counts as a 60-minute jump, so only one minute runs. When
                // the clock falls back, the difference is negative, so the loop below runs nothing
                // until the wall clock passes the last minute again.
                if ((minute - _lastMinuteRun.Value).TotalMinutes > 5) {
                    // Too far behind (host sleep/suspend or a huge stall): skip the
                    // backlog instead of firing a flood of stale interval checks.
                    log.Warning($"Scheduler fell behind by {(minute - _lastMinuteRun.Value).TotalMinutes:F1} minutes; skipping catch-up.");
                    _lastMinuteRun = minute;
                    RunMinute(minute);
                    return;
                }

                // For a second tick within the same minute, pending is already past minute, so
                // nothing runs again.
                while (pending <= minute) {
                    RunMinute(pending);
                    // The anchor advances after each minute, so progress is kept one minute at a
                    // time.
                    _lastMinuteRun = pending;
                    pending = pending.AddMinutes(1);
                }
            } finally {
                // Releases the guard even if a minute throws, so later ticks are not locked out.
                Interlocked.Exchange(ref _tickRunning, 0);
            }
        }

        /// <summary>
        /// Triggers are tested against the minute shifted by the configured offset, while their
        /// event args carry the unshifted minute. With an offset of -30, the 14:07 tick tests
        /// 14:06:30, so triggers matching minute 6 fire at 14:07 and report Time 14:07.
        /// </summary>
        private void RunMinute(DateTime minute) {
            var offsetTime = minute.AddSeconds(config.Global.AMP.ScheduleOffsetSeconds);
            log.Developer($"Scheduler minute tick: {minute:HH:mm}");
            try {
                // Fire calls Key_Fired, an async void handler that runs on this thread up to its
                // first await that does not finish at once. Tasks that complete synchronously
                // therefore run while this lock is held, blocking AddNewTrigger, EditTrigger and
                // RemoveTrigger, and later ticks are skipped by the tick guard.
                lock (scheduleLockObject) {
                    var timeTriggers = ScheduleData.Values.OfType<ITimeTestableTrigger>().Where(t => t.Test(offsetTime));
                    // The matches are copied to a list before any trigger fires.
                    var timeTriggerList = timeTriggers.Cast<ScheduleTrigger>().ToList();
                    foreach (var trigger in timeTriggerList) {
                        trigger.Fire(this, new TimeTriggerEventArgs(minute));
                    }
                }

            } catch (Exception ex) {
                // An exception from one trigger ends firing for the rest of this minute's
                // triggers, but the global tick below still runs.
                log.Error($"Exception executing interval triggers. {ex}");
            }
            try {
                // Raised once for every processed minute, catch-up minutes included, and always
                // after the time triggers.
                IntervalTick?.Invoke(this, EventArgs.Empty);
            } catch (Exception ex) {
                log.Error($"Exception executing global interval tick. {ex.Message}");
                log.WriteExceptionDebug(ex);
            }
        }
        // End: Get Available Triggers and Tasks

        private void SetupEvents() {
            // Wire subscribes at most once per trigger, so triggers that are already wired are not
            // subscribed again.
            ScheduleData.ForEach(kvp => {
                kvp.Value.Wire(Key_Fired);
            });
        }

        #region Schedule Managment
        /// <summary>
        /// Serialises changes to ScheduleData made by the Admin Panel methods against RunMinute's
        /// test-and-fire pass.
        /// </summary>
        private readonly object scheduleLockObject = new();
        // Dedicated lock object for file I/O in SaveSchedule and LoadSchedule.
        // Kept separate from scheduleLockObject so file operations don't contend with
        // RunMinute, AddNewTrigger, EditTrigger, and RemoveTrigger, which all hold scheduleLockObject.
        private readonly object _scheduleFileLock = new();

        /// <summary>
        /// A relative path, resolved against the process working directory. This file holds
        /// EventTrigger entries and the other holds TimeIntervalTrigger entries. No other trigger
        /// type is written to either file.
        /// </summary>
        private const string ScheduleEventStore = "scheduleEvents.json";
        private const string ScheduleTimedStore = "scheduleTimes.json";
        /// <summary>
        /// Add a new trigger that is configured in the Admin Panel.
        /// </summary>
        /// <param name="t"></param>
        public void AddNewTrigger(ScheduleTrigger t) {

            // TryAdd leaves an existing entry with the same Id in place.
            lock (scheduleLockObject) {
                ScheduleData.TryAdd(t.Id, t);
                t.Wire(Key_Fired);
            }
            // The save runs after the lock is released, so RunMinute does not wait on file I/O.
            SaveSchedule();
        }

        /// <summary>
        /// Edit an existing trigger that is configured in the Admin Panel.
        /// </summary>
        /// <param name="t"></param>
        public void EditTrigger(ScheduleTrigger t) {
            lock (scheduleLockObject) {
                // The indexer inserts or replaces, so an Id not yet present adds a new trigger.
                ScheduleData[t.Id] = t;
                t.Wire(Key_Fired);
            }
            SaveSchedule();
        }

        /// <summary>
        /// Remove an existing trigger that is configured in the Admin Panel.
        /// </summary>
        /// <param name="t"></param>
        public void RemoveTrigger(ScheduleTrigger t) {

            lock (scheduleLockObject) {
                // UnWire also sets the trigger to Disabled, so if something still raises Fire on
                // this object, the Enabled check in Fire stops it.
                t.UnWire(Key_Fired);
                ScheduleData.TryRemove(t.Id, out _);
            }
            SaveSchedule();
        }

        /// <summary>
        /// Serialize the trigger events to disk.
        /// </summary>
        public void SaveSchedule() {
            // Hold _scheduleFileLock for the entire snapshot+write operation so that
            // concurrent SaveSchedule calls don't write the same files simultaneously.
            // scheduleLockObject is intentionally not held here.
            lock (_scheduleFileLock) {
                // The snapshot filters on the runtime type and skips DoNotSave triggers. For event
                // triggers only the serialisable state is written, such as Id, Name, Tasks and
                // EnabledState; the event subscription is not.
                var eventStore = ScheduleData.Where(kvp => kvp.Value is EventTrigger && kvp.Value.DoNotSave == false).ToDictionary(kvp => kvp.Key, kvp => (EventTrigger)kvp.Value);
                var timedStore = ScheduleData.Where(kvp => kvp.Value is TimeIntervalTrigger && kvp.Value.DoNotSave == false).ToDictionary(kvp => kvp.Key, kvp => (TimeIntervalTrigger)kvp.Value);

                // Each Wait blocks until its write finishes, so the two files are written one
                // after the other under the lock.
                ModuleShared.Utilities.SaveFileWithBackup(ScheduleEventStore, eventStore.SerializeToJSON()).Wait();
                ModuleShared.Utilities.SaveFileWithBackup(ScheduleTimedStore, timedStore.SerializeToJSON()).Wait();
            }
        }

        /// <summary>
        /// Load the trigger events from disk.
        /// </summary>
        public void LoadSchedule() {
            // Checked before reading. A file that exists but fails to parse still marks the
            // instance as not fresh, so no seeding happens.
            bool isFreshInstance = !File.Exists(ScheduleEventStore) && !File.Exists(ScheduleTimedStore);
            // A new dictionary replaces the old one, so triggers held before this call are not
            // part of the loaded schedule.
            ScheduleData = new ConcurrentDictionary<Guid, ScheduleTrigger>();

            // Hold _scheduleFileLock to prevent concurrent reads/writes to the schedule files.
            // Deserialization is done outside scheduleLockObject — we own the ConcurrentDictionary
            // mutation via ScheduleData.TryAdd which is already thread-safe.
            // SeedDefaultSchedules() is called only after this lock is released (see end of method).
            lock (_scheduleFileLock) {
                if (File.Exists(ScheduleEventStore)) {
                    try {
                        // A file that deserialises to null is treated as empty.
                        var eventStore = File.ReadAllText(ScheduleEventStore).Deserialize<Dictionary<Guid, EventTrigger>>() ?? new();
                        foreach (var kvp in eventStore) {
                            // Saved event triggers are not used as objects. Each is matched by
                            // Name to the live EventTrigger in AvailableTriggers, which holds the
                            // event subscription, and the saved Tasks and EnabledState are copied
                            // onto it. AvailableTriggers therefore has to be filled before
                            // LoadSchedule.
                            var available = AvailableTriggers.Find(t => t.Name == kvp.Value.Name);
                            if (available == null) {
                                log.Warning($"Schedule contains a trigger for {kvp.Value.Name}, but no such event exists. The module/plugin that provides this trigger may not be loaded.");
                                continue;
                            }
                            available.Tasks = kvp.Value.Tasks;
                            // IsPro comes from the live trigger, never from the file. If the live
                            // trigger has IsPro and the licence lacks AdvancedScheduling, the flag
                            // is added to the loaded state; in every other case it is cleared.
                            var wasPro = available.EnabledState.HasFlag(ModuleShared.ScheduleEnabledState.IsPro) && !info.HasFeature(ModuleShared.LicenceFeatures.AdvancedScheduling);
                            available.EnabledState = kvp.Value.EnabledState;
                            if (wasPro) available.EnabledState |= ModuleShared.ScheduleEnabledState.IsPro;
                            else available.EnabledState &= ~ModuleShared.ScheduleEnabledState.IsPro;
                            // Stored under the saved key. The live trigger's own Id is brought in
                            // line with that key by the loop below.
                            ScheduleData.TryAdd(kvp.Key, available);
                        }
                    } catch (Exception ex) {
                        // A failure partway through keeps the entries already added from this
                        // file.
                        log.Error($"Unable to load schedule events from {ScheduleEventStore}. The file may be corrupt or missing.");
                        log.WriteExceptionDebug(ex);
                    }
                }
                if (File.Exists(ScheduleTimedStore)) {
                    try {
                        var timedStore = File.ReadAllText(ScheduleTimedStore).Deserialize<Dictionary<Guid, TimeIntervalTrigger>>() ?? new();
                        foreach (var kvp in timedStore) {
                            // Time triggers are used exactly as deserialised; no live counterpart
                            // is involved.
                            ScheduleData.TryAdd(kvp.Key, kvp.Value);
                        }
                    } catch (Exception ex) {
                        log.Error($"Unable to load schedule times from {ScheduleTimedStore}. The file may be corrupt or missing.");
                        log.WriteExceptionDebug(ex);
                    }
                }
            }

            // The dictionary key is treated as the true Id. An event trigger taken from
            // AvailableTriggers keeps its own Id until this point, so this loop also aligns it
            // with the saved key.
            foreach (var kvp in ScheduleData) {
                if (kvp.Value.Id != kvp.Key) {
                    log.Warning($"Schedule trigger {kvp.Key} has a mismatched ID!");
                    kvp.Value.Id = kvp.Key;
                }
            }

            // Every loaded trigger is wired to Key_Fired before seeding adds more.
            SetupEvents();

            if (isFreshInstance) {
                SeedDefaultSchedules();
            }
        }

        private void SeedDefaultSchedules() {
            // With no providers, nothing is logged or saved, so the next start is still treated as
            // fresh.
            if (_defaultScheduleProviders.Count == 0) return;

            foreach (var provider in _defaultScheduleProviders)
            {
                foreach (var spec in provider.GetDefaultSchedules())
                {
                    ScheduleTrigger trigger;

                    if (spec.IsEventTrigger)
                    {
                        // Seeding reuses the live EventTrigger. Two specs that name the same event
                        // share one object, and their tasks are merged by entry Id.
                        var available = AvailableTriggers.Find(t => t.Name == spec.Name);
                        if (available == null)
                        {
                            log.Warning($"Default schedule references event trigger '{spec.Name}', but no such event exists. Skipping.");
                            continue;
                        }
                        // Seed as disabled — it fires only once the admin enables it.
                        available.EnabledState = ModuleShared.ScheduleEnabledState.Disabled;
                        trigger = available;
                    }
                    else
                    {
                        // Null match arrays become empty ones, which Test treats as matching any
                        // value.
                        trigger = new TimeIntervalTrigger(spec.Name, spec.Description)
                        {
                            MatchMinutes     = spec.MatchMinutes     ?? Array.Empty<int>(),
                            MatchHours       = spec.MatchHours       ?? Array.Empty<int>(),
                            MatchDays        = spec.MatchDays        ?? Array.Empty<int>(),
                            MatchDaysOfMonth = spec.MatchDaysOfMonth ?? Array.Empty<int>(),
                            MatchMonths      = spec.MatchMonths      ?? Array.Empty<int>(),
                            // Seed as disabled — it fires only once the admin enables it.
                            EnabledState     = ModuleShared.ScheduleEnabledState.Disabled
                        };
                    }

                    // The orders 10, 20, 30 use the same spacing that ReorderTasks produces. This
                    // loop writes Order onto the provider's own entry objects.
                    int order = 10; // entries per trigger — fully independent of other triggers' tasks
                    foreach (var entry in spec.Tasks)
                    {
                        entry.Order = order;
                        order += 10;
                        // Entries with duplicate Ids keep the first one.
                        trigger.Tasks.TryAdd(entry.Id, entry);
                    }
                    ScheduleData.TryAdd(trigger.Id, trigger);
                    // Added outside scheduleLockObject, which is not held anywhere during
                    // LoadSchedule.
                    trigger.Wire(Key_Fired);
                }
            }

            log.Info("Seeded default example schedules for new instance.");
            // Writing the seeded schedules creates the files, so the next load is not treated as
            // fresh.
            SaveSchedule();
        }

        /// <summary>
        /// Runs one trigger's task chain for each firing. Every trigger runs at most one chain at a
        /// time; time triggers drop overlapping firings and event triggers queue them. Parameters
        /// are bound from each task's mapping plus event data, each task method is invoked, and its
        /// result decides whether the chain goes on, jumps ahead to an error handler, or ends.
        /// </summary>
        private async void Key_Fired(object? sender, EventArgs e)
        {
            // Fire always passes the trigger itself as the sender.
            if (sender is not ScheduleTrigger trigger) return;
            // While suspended, the firing is dropped rather than queued. LastExecuted has already
            // been updated by Fire.
            if (config.Global.AMP.Suspended) return;
            // For a time trigger, currentEventArgs is the firing's own args. For an event trigger,
            // it is the oldest queued args, which may belong to an earlier firing.
            if (!trigger.EnqueueAndTryBegin(e, out var currentEventArgs))
            {
                if (!trigger.QueueConcurrentFirings)
                {
                    log.Warning($"Trigger '{trigger.Name}' fired while already executing — duplicate firing dropped.");
                }
                return;
            }

            try
            {
                do
                {
                    // Checked on every pass, so disabling the trigger while a backlog is processed
                    // stops at the next pass and leaves the remaining args queued.
                    if (!trigger.EnabledState.HasFlag(ModuleShared.ScheduleEnabledState.Enabled)) break;

                    log.Debug($"Trigger fired: {trigger.Description}");
                    // The lazy pattern splits "{@A}-{@B}" into two matches with the names A and B.
                    var paramRegex = ScheduleParameterRegex();

                    // Every public property of the event args becomes a key, so a time firing
                    // provides "Time". The global values are merged in next, and TriggerId and
                    // TriggerName are written last, so they replace any property of the same name.
                    var eventData = currentEventArgs.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(currentEventArgs));
                    eventData.UpdateRange(GetGlobalEventData());
                    eventData["TriggerId"] = trigger.Id;
                    eventData["TriggerName"] = trigger.Name;

                    // Only enabled tasks run, in ascending Order. The list is a snapshot, so tasks
                    // added or removed during the run do not affect this pass.
                    var tasksToRun = trigger.Tasks.Values.Where(def => def.EnabledState.HasFlag(ModuleShared.ScheduleEnabledState.Enabled)).OrderBy(def => def.Order).ToList();
                    // Counts tasks still to pass over after a jump forward to an error handler.
                    var skip = 0;
                    for (int i = 0; i < tasksToRun.Count; i++)
                    {
                        if (skip > 0)
                        {
                            skip--;
                            continue;
                        }
                        var taskDef = tasksToRun[i];
                        // An unknown task name skips only this task; the chain goes on.
                        if (!ScheduleMethods.TryGetValue(taskDef.TaskMethodName, out var task)) {
                            log.Error($"Event ID {taskDef.Id} references non-existent task {taskDef.TaskMethodName}");
                            continue;
                        }
                        log.Debug($"Running scheduled task {taskDef.TaskMethodName} for trigger {trigger.Description}");
                        // Arguments are built in the order this list gives.
                        var taskParams = task.Method.GetAPIParameters();
                        List<object> args = new();
                        bool abort = false;

                        bool cancelled = false;

                        foreach (var taskParam in taskParams) {
                            // A TriggerInfo parameter is always filled from the trigger itself and
                            // needs no mapping.
                            if (taskParam.ParameterType == typeof(ModuleShared.TriggerInfo)) {
                                args.Add(trigger.AsTriggerInfo());
                                continue;
                            }
                            // A missing mapping falls back to the parameter's default value if it
                            // has one. Otherwise this task is not invoked.
                            if (!taskDef.ParameterMapping.TryGetValue(taskParam.Name, out string? rawParam)) {
                                if (taskParam.HasDefaultValue) {
                                    args.Add(taskParam.DefaultValue);
                                    continue;
                                }
                                log.Error($"Event ID {taskDef.Id} invokes task {task.Name}, but does not supply a {taskParam.Name} parameter.");
                                abort = true;
                                break;
                            }
                            // The mapping is URL-decoded before placeholders are searched for.
                            rawParam = rawParam.URLDecode();
                            var m = paramRegex.Matches(rawParam);

                            // A value with no placeholders is converted to the parameter type. A
                            // failed conversion stops binding and this task is not invoked.
                            if (m.Count == 0) {
                                // no params, good for strings
                                try {
                                    var convertedParam = rawParam.CoerceInto(taskParam.ParameterType);
                                    args.Add(convertedParam!);
                                } catch {
                                    log.Error($"Could not convert {rawParam} into a {taskParam.ParameterType.Name}");
                                    abort = true;
                                    break;
                                }
                            } else if (taskParam.ParameterType == typeof(string)) {
                                // Each placeholder is replaced by the event value's string form,
                                // and unknown names or null values become "". With
                                // UptimeTotalMinutes at 42, "Up {@UptimeTotalMinutes} min" becomes
                                // "Up 42 min".
                                var str = paramRegex.Replace(rawParam, (m) => {
                                    return eventData.TryGetValue(m.Groups[1].Value, out var val) ? val?.ToString() ?? "" : "";
                                });
                                // if we have an event param, great for strings.
                                // this even does sub strings: "the value is {@Input.sub-string}"
                                args.Add(str);
                            } else if (m.Count == 1 && m[0].Length == (rawParam).Length) {
                                // For a parameter that is not a string, only a value that is
                                // exactly one placeholder is accepted, such as "{@Time}". The raw
                                // event object is passed without conversion, so its type has to
                                // fit the parameter.
                                var param = m[0].Groups[1].Value;
                                if (!eventData.TryGetValue(param, out var val)) {
                                    log.Warning($"Task '{task.Name}' parameter {taskParam.Name} tries to use {param} sub-parameter, but it doesn't exist.");
                                    // Binding of the remaining parameters continues, but the task
                                    // is not invoked once abort is set.
                                    abort = true;
                                }
                                else {
                                    args.Add(val);
                                }
                            } else {
                                // A non-string parameter whose value mixes placeholders with other
                                // text, or has several placeholders, lands here.
                                log.Error($"Can't make sense of '{rawParam}' to give to task {task.Name} parameter {taskParam.Name} ({taskParam.ParameterType.Name})");
                                abort = true;
                            }
                        }
                        // An aborted task does not get the RunOnce or jump handling below. The
                        // chain just moves to the next task.
                        if (abort == false) {
                            try {
                                // Compares against the method's full parameter list. A mismatch
                                // skips the call without marking the task cancelled, so the chain
                                // continues.
                                if (task.Method.GetParameters().Length != args.Count) {
                                    log.Error($"Missing parameter data for task {task.Name}");
                                } else {
                                    // Cleared before each call, so the stored error always
                                    // reflects the latest run.
                                    taskDef.LastExecuteError = false;
                                    taskDef.LastErrorReason = null;

                                    // this is the only call to the task method
                                    var result = task.Method?.Invoke(task.Context, args.ToArray());

                                    // support await
                                    ModuleShared.ActionResult? scheduleTaskResult = null;
                                    // The cases are tested in order: RunningTask before
                                    // ActionResult, and Task<RunningTask> and Task<ActionResult>
                                    // before plain Task. A null result from a void method matches
                                    // no case and is treated as success.
                                    switch (result) {
                                        case ModuleShared.RunningTask rt:
                                            scheduleTaskResult = rt;
                                            break;
                                        case Task<ModuleShared.RunningTask> t1:
                                            // Once an await does not finish at once, the rest of
                                            // the chain runs on a pool thread, outside RunMinute's
                                            // lock and the tick guard.
                                            scheduleTaskResult = await t1.ConfigureAwait(false);
                                            break;
                                        case ModuleShared.ActionResult a:
                                            scheduleTaskResult = a;
                                            break;
                                        case Task<ModuleShared.ActionResult> t2:
                                            scheduleTaskResult = await t2.ConfigureAwait(false);
                                            break;
                                        case Task t:
                                            // With RunTaskAsynchronously, the task is left running
                                            // and the chain goes on at once. Its outcome and any
                                            // exception are not observed here.
                                            if (task.Method.GetCustomAttribute<ModuleShared.RunTaskAsynchronouslyAttribute>() != null)
                                            {
                                                _ = Task.Run(async () => await t.ConfigureAwait(false));
                                            }
                                            else
                                            {
                                                // A faulted task rethrows here, and the catch below
                                                // logs it.
                                                await t.ConfigureAwait(false);
                                            }
                                            break;
                                    }

                                    if (scheduleTaskResult is not null) {
                                        // A failed result is recorded only when the error
                                        // behaviour is Stop, and it ends the chain as a cancelled
                                        // task does. Any other behaviour falls through to the
                                        // running-task handling below.
                                        if (!scheduleTaskResult.Status && taskDef.ErrorBehaviour == ModuleShared.ScheduleErrorBehaviour.Stop) {
                                            log.Warning($"Scheduled task failed. '{task.Name}' was not completed. {scheduleTaskResult.Reason}");
                                            taskDef.LastExecuteError = true;
                                            taskDef.LastErrorReason = scheduleTaskResult.Reason;
                                            cancelled = true;
                                        }
                                        else if (scheduleTaskResult is ModuleShared.RunningTask task_Instance) {
                                            // A cancelled RunningTask ends the chain, or triggers
                                            // a jump if the task allows one.
                                            if (task_Instance.State == ModuleShared.TaskState.Cancelled) {
                                                log.Debug($"Scheduled task {task.Name} was cancelled. {task_Instance.Reason} - ending trigger.");
                                                cancelled = true;
                                            } else {
                                                // A task that is still running is watched in the
                                                // background while the chain moves on. A state other
                                                // than Complete is recorded on the task definition
                                                // later and announced through messagePusher.
                                                Task.Run(async () => {
                                                    var state = await task_Instance.WaitForCompletionAsync();
                                                    if (state != ModuleShared.TaskState.Complete) {
                                                        taskDef.LastExecuteError = true;
                                                        taskDef.LastErrorReason = $"{task_Instance.State} - {task_Instance.StateMessage}";
                                                        messagePusher.Push("schedulemodified", 5);
                                                    }
                                                });
                                            }
                                        }
                                    }
                                }
                            } catch (Exception ex) {
                                // Invoke wraps the method's own exceptions in
                                // TargetInvocationException. Either way the failure is logged and
                                // the chain continues, because cancelled stays false.
                                log.Error($"Unable to perform task {task.Name}");
                                log.WriteException(ex);
                            }
                            // The task was enabled, since only enabled tasks are in the list, so
                            // the XOR clears Enabled. This happens whether or not the call
                            // succeeded.
                            if (taskDef.EnabledState.HasFlag(ModuleShared.ScheduleEnabledState.RunOnce)) {
                                taskDef.EnabledState ^= ModuleShared.ScheduleEnabledState.Enabled;
                            }
                            if (cancelled) {
                                // The failing task's attribute decides whether to jump. The target
                                // is the next later task whose method allows failure jumps. With i
                                // = 1 and the target at index 4, skip = 4 − 2 = 2, so indexes 2
                                // and 3 are passed over and index 4 runs.
                                if (task.BaseTask.JumpForwardOnFailure) {
                                    var jumpTo = tasksToRun.Skip(i + 1).FirstOrDefault(t => ScheduleMethods.ContainsKey(t.TaskMethodName) && ScheduleMethods[t.TaskMethodName].BaseTask.JumpToIfFailure);
                                    if (jumpTo != null) {
                                        skip = tasksToRun.IndexOf(jumpTo) - (i + 1);
                                        log.Debug($"Jumping forward to error handler task {jumpTo.TaskMethodName}");
                                    }
                                    else {
                                        log.Debug("No further error handler tasks found, ending trigger.");
                                        // No later error handler exists, so the chain ends here.
                                        break;
                                    }
                                }
                                else break; // skip next task, closes the trigger chain
                            }
                        } else {
                            // one abort_flag param invalid means we can not conitnue
                            continue;
                        }
                    }
                    // remove tasks flagged to be removed on completion
                    foreach (var def in tasksToRun.Where(def => def.EnabledState.HasFlag(ModuleShared.ScheduleEnabledState.RemoveOnComplete)).ToList()) {
                        // Removal covers every RemoveOnComplete task in this run's list, including
                        // tasks that were skipped, aborted or failed.
                        trigger.Tasks.TryRemove(def.Id, out _);
                    }
                    // Saved after each pass, so error states, RunOnce changes and removals are
                    // written to disk.
                    SaveSchedule();
                } while (trigger.TryDequeueNext(out currentEventArgs)); // process any backlog pending event data
            }
            finally
            {
                // Runs even if something in the loop throws, so the trigger can begin again.
                trigger.EndExecution();
            }
            // A firing queued after the last dequeue, while the flag was still set, found the run
            // executing and left its args in the queue; they are taken up here. A disabled trigger
            // keeps them queued, as the loop above does.
            if (trigger.QueueConcurrentFirings && trigger.HasQueuedFirings && trigger.EnabledState.HasFlag(ModuleShared.ScheduleEnabledState.Enabled)) Key_Fired(sender, null);




        }

        /// <summary>
        /// Built fresh for each firing, so the values reflect the moment the trigger fired.
        /// RAMUsagePercent is floored and sent as a string: 1536 of 4096 gives 37.5, which becomes
        /// "37". A MaxRAMUsage of zero gives a string that is not a number.
        /// </summary>
        private Dictionary<string, object> GetGlobalEventData()
        {
            return new Dictionary<string, object>()
            {
                { "InstanceName", info.InstanceName },
                { "InstanceId", info.InstanceId },
                { "Uptime",         app.Uptime },
                { "UptimeTotalMinutes", (int)app.Uptime.TotalMinutes },
                { "State", app.State },
                { "StartTime", app.StartTime },
                { "ApplicationName",    app.ApplicationName},
                { "RAMUsage",           app.GetRAMUsage() },
                { "RAMUsagePercent",    Math.Floor(app.GetRAMUsage() / (double)app.MaxRAMUsage * 100).ToString() },
                { "CPUUsage",           app.GetCPUUsage()},
                { "MaxUsers",           userList?.MaxUsers ?? 0},
                { "UserCount",          userList?.Users.Count ?? 0}
            };
        }
        #endregion

        /// <summary>
        /// Standard dispose pattern. The virtual overload does the work once.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the timer is released. Triggers stay wired and an in-flight callback may still
        /// finish, because Timer.Dispose does not wait for it.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposed) return;
            if (disposing) {
                intervalTimer?.Dispose();
                intervalTimer = null;
            }
            disposed = true;
        }

        /// <summary>
        /// Group 1 is the text between "{@" and the first "}". That text is used as a literal key
        /// into the event data.
        /// </summary>
        [GeneratedRegex("{@(.+?)}")]
        private static partial Regex ScheduleParameterRegex();

        #region DataStructures for Schedule Events and Tasks
        /// <summary>
        /// Base of every trigger. It holds the task definitions, the enabled flags and a
        /// per-trigger gate that lets only one task chain run at a time, plus a queue of firings
        /// that are waiting.
        /// </summary>
        public abstract class ScheduleTrigger
        {
            /// <summary>
            /// 0 when no chain is running for this trigger, 1 while one is. It changes only through
            /// Interlocked calls.
            /// </summary>
            private int _executing;
            /// <summary>
            /// Persisted and flag-based. Fire and Key_Fired both require the Enabled flag.
            /// </summary>
            public ScheduleEnabledState EnabledState { get; set; } = ScheduleEnabledState.Enabled;
            public virtual Guid Id { get; set; } = Guid.NewGuid();
            public virtual string Description { get; set; }
            public virtual string Name { get; set; }
            /// <summary>
            /// Names of the data values a firing supplies. Not persisted.
            /// </summary>
            [JsonIgnore] public virtual IEnumerable<string> Emits { get; }
            public virtual int Order { get; set; }
            /// <summary>
            /// A true value keeps the trigger out of both schedule files.
            /// </summary>
            [JsonIgnore] public virtual bool DoNotSave { get; set; } = false;
            /// <summary>
            /// Keyed by the entry Id and persisted with the trigger. Key_Fired runs the entries in
            /// Order.
            /// </summary>
            public ConcurrentDictionary<Guid, ModuleShared.ScheduleEntryDefinition> Tasks { get; set; } = new();
            [JsonIgnore] public bool Hidden { get; set; } = false;
            [JsonIgnore] public bool HideFromCreation { get; set; } = false;
            /// <summary>
            /// Set in UTC by Fire before handlers run, even when Key_Fired then drops the firing.
            /// </summary>
            public virtual DateTime? LastExecuted { get; set; }

            // When false, concurrent firings are dropped while a run is executing (time triggers).
            // When true, every firing is queued and replayed after the current run (event triggers).
            internal virtual bool QueueConcurrentFirings => false;

            private readonly ConcurrentQueue<EventArgs> _pendingEventArgs = new();

            /// <summary>
            /// Firing A holds the flag and takes the last queued args. Firing B then queues its
            /// args, fails the exchange and returns false. When A ends, Key_Fired sees the queue is
            /// not empty and calls again with null. That call wins the exchange and takes B's args.
            /// </summary>
            internal bool EnqueueAndTryBegin(EventArgs e, out EventArgs next)
            {
                // A null e queues nothing and only takes up firings already queued.
                if (QueueConcurrentFirings && e != null)
                {
                    _pendingEventArgs.Enqueue(e);
                }

                // Only one caller at a time can move _executing from 0 to 1. Every other caller
                // gets false and either leaves its args in the queue or drops the firing. A queuing
                // run begins only with a firing in hand: when another run has already taken the
                // queued ones, it ends again and looks once more for one queued meanwhile.
                while (Interlocked.CompareExchange(ref _executing, 1, 0) == 0)
                {
                    // we own the run; use the firing's own args when not queuing
                    next = QueueConcurrentFirings ? _pendingEventArgs.TryDequeue(out var queued) ? queued : null : e;
                    // A non-queuing trigger always starts with its own args, which may be null.
                    if (next != null || !QueueConcurrentFirings) return true;
                    EndExecution();
                    // Checked after the flag is released, so args queued between the failed
                    // dequeue and the release are taken on the next pass of the loop.
                    if (_pendingEventArgs.IsEmpty) break;
                }
                next = null;
                return false;
            }

            /// <summary>
            /// Leaves _executing set, so the running chain keeps ownership while it works through
            /// the backlog.
            /// </summary>
            internal bool TryDequeueNext(out EventArgs next) => _pendingEventArgs.TryDequeue(out next);

            internal bool HasQueuedFirings => !_pendingEventArgs.IsEmpty;

            internal void EndExecution() => Interlocked.Exchange(ref _executing, 0);
            protected ScheduleTrigger() { }
            protected ScheduleTrigger(string Name, string Description)
            {
                this.Name = Name;
                this.Description = Description;
            }

            /// <summary>
            /// Ordering uses a snapshot of the tasks sorted by Order. Type and TriggerType both
            /// hold the runtime class name, such as "TimeIntervalTrigger". LastRun is in UTC.
            /// </summary>
            public ModuleShared.TriggerInfo AsTriggerInfo()
            {
                return new ModuleShared.TriggerInfo
                {
                    Id = this.Id.ToString(),
                    Description = this.Description,
                    Type = GetType().Name,
                    Emits = this.Emits,
                    Tasks = Tasks.Values.OrderBy(val => val.Order),
                    TriggerType = GetType().Name,
                    EnabledState = this.EnabledState,
                    LastRun = this.LastExecuted
                };
            }

            public event EventHandler<EventArgs> Fired;
            /// <summary>
            /// Handlers run on the caller's thread. Null args are replaced by EventArgs.Empty, so
            /// Key_Fired always gets an object.
            /// </summary>
            internal virtual void Fire(object source = null, EventArgs e = null) {
                if (EnabledState.HasFlag(ModuleShared.ScheduleEnabledState.Enabled) == false) {
                    return;
                }
                LastExecuted = DateTime.UtcNow;
                Fired?.Invoke(this, e ?? EventArgs.Empty);
            }
            internal void Wire(EventHandler<EventArgs> method) {
                // Subscribes only when no handler is set, so repeated calls from SetupEvents,
                // AddNewTrigger or EditTrigger never stack duplicate Key_Fired calls.
                Fired ??= method;
            }
            internal void UnWire(EventHandler<EventArgs> method) {
                // Disables the trigger before unsubscribing.
                EnabledState = ModuleShared.ScheduleEnabledState.Disabled;
                if (Fired != null) Fired -= method;
            }
            /// <summary>
            /// Renumbers the tasks to 10, 20, 30 and so on while keeping their order: orders 5, 7
            /// and 40 become 10, 20 and 30.
            /// </summary>
            public void ReorderTasks()
            {
                int order = 1;
                foreach (var task in Tasks.Values.OrderBy(t => t.Order))
                {
                    task.Order = order * 10;
                    order++;
                }
            }

        }
        /// <summary>
        /// Matches in the single minute whose date, hour and minute equal TriggerTime; seconds are
        /// ignored. SaveSchedule writes neither file for this type.
        /// </summary>
        public class SpecificTimeTrigger : ScheduleTrigger, ITimeTestableTrigger
        {
            public override string Description { get; set; } = "";
            [JsonIgnore]
            public override IEnumerable<string> Emits { get; } = ["Time"];
            public SpecificTimeTrigger(string name) : base(name, "") { }
            public DateTime TriggerTime { get; private set; }
            public override string Name { get; set; }
            public override Guid Id { get; set; } = Guid.NewGuid();
            public override int Order { get; set; }
            [JsonIgnore]
            public override bool DoNotSave { get; set; }

            public bool Test(DateTime Comparison)
            {
                // The minute and hour are compared first, and the full date only when both agree.
                if (TriggerTime.Minute == Comparison.Minute)
                    if (TriggerTime.Hour == Comparison.Hour)
                        return TriggerTime.Date == Comparison.Date;
                return false;
            }
        }
        /// <summary>
        /// A placeholder trigger that never fires.
        /// </summary>
        public class NullTrigger : ScheduleTrigger
        {
            [JsonIgnore]
            public override IEnumerable<string> Emits { get; } = [];
            /// <summary>
            /// Declares no emitted values. RunImmediately matches no branch for this type, so it
            /// returns Success without firing it.
            /// </summary>
            public NullTrigger() : base("Null Trigger", "Never fires.") { }
        }
        /// <summary>
        /// A cron-like trigger. Each match array is either empty, meaning any value, or a list that
        /// must contain the tested field. All non-empty lists must match.
        /// </summary>
        public class TimeIntervalTrigger : ScheduleTrigger, ITimeTestableTrigger
        {
            /// <summary>
            /// Months are zero-based, so January is 0. Days of the week run from Monday as 0 to
            /// Sunday as 6. Days of the month are 1-based, hours run 0 to 23 and minutes 0 to 59.
            /// </summary>
            public int[] MatchMonths { get; set; } = Array.Empty<int>();
            public int[] MatchDays { get; set; } = Array.Empty<int>();
            public int[] MatchHours { get; set; } = Array.Empty<int>();
            public int[] MatchMinutes { get; set; } = Array.Empty<int>();
            public int[] MatchDaysOfMonth { get; set; } = Array.Empty<int>();
            [JsonIgnore]
            public override IEnumerable<string> Emits { get; } = ["Time"];
            public TimeIntervalTrigger(string Name, string Description) : base(Name, Description) { }
            /// <summary>
            /// Intended to return the next time this trigger will fire. Currently always returns null.
            /// </summary>
            /// <returns></returns>
            public DateTime? GetNextRunTime()
            {
                var Start = DateTime.UtcNow;
                if (Array.Find(MatchMonths, m => m >= Start.Month - 1) is 0)
                {
                    var day = MatchMonths.FirstOrDefault();
                }
                return null;
            }

            public bool Test(DateTime Comparison)
            {
                // With MatchMinutes [0, 30], MatchDays [0, 1, 2, 3, 4] and the other arrays empty,
                // the trigger fires at :00 and :30 every hour from Monday to Friday. A Saturday
                // maps to (6 − 1 + 7) % 7 = 5, which is not in the list.
                if (MatchMinutes.Length == 0 || MatchMinutes.Contains(Comparison.Minute))
                    if (MatchHours.Length == 0 || MatchHours.Contains(Comparison.Hour))
                        if (MatchDays.Length == 0 || MatchDays.Contains(((int)Comparison.DayOfWeek - 1 + 7) % 7))
                            if (MatchMonths.Length == 0 || MatchMonths.Contains(Comparison.Month - 1))
                                return MatchDaysOfMonth.Length == 0 || MatchDaysOfMonth.Contains(Comparison.Day);
                return false;
            }

            internal override void Fire(object source = null, EventArgs e = null)
            {
                if (!EnabledState.HasFlag(ModuleShared.ScheduleEnabledState.Enabled))
                {
                    ModuleShared.Utilities.DefaultLogger.Debug($"Schedule trigger {Name} ({Id}) was fired, but it is disabled.");
                    return;
                }

                bool runOnce = EnabledState.HasFlag(ModuleShared.ScheduleEnabledState.RunOnce);
                // Hidden suppresses only this log line; the trigger still fires.
                if (!Hidden) ModuleShared.Utilities.DefaultLogger.Debug($"Scheduled task {Name} ({Id}) was fired");
                base.Fire(source, e);
                // Disabled only once fired, since base.Fire and the run both skip a disabled trigger.
                if (runOnce)
                {
                    ModuleShared.Utilities.DefaultLogger.Debug($"Schedule trigger {Name} ({Id}) was set to run once. It is now disabled.");
                    // Set to plain Disabled, which clears every other flag too, RunOnce and IsPro
                    // included.
                    EnabledState = ModuleShared.ScheduleEnabledState.Disabled;
                }
            }
        }

        // for classes that can be scheduled to do something, but operate more on a event basis than time-based
        private static class EventHandlerPusher
        {
            /// <summary>
            /// Using reflection, adds an event handler to the specified event.
            /// Event handlers are remaped to EventArgs instead of specialized event arg handlers
            /// so we can pass the event data to the event trigger.
            /// </summary>
            public static void AddEventHandler(object instance, EventInfo eventInfo, EventHandler<EventArgs> eventHandler)
            {
                // Builds a Wrap<T> for the event's argument type, so an EventHandler<T> event gets
                // a handler that forwards to an EventHandler<EventArgs>. It needs a generic
                // handler type; for a non-generic type the [0] index throws.
                var eventHandlerInvoker = typeof(EventHandlerPusher)
                    .GetMethod(nameof(Wrap), BindingFlags.NonPublic | BindingFlags.Static)
                    ?.MakeGenericMethod(eventInfo.EventHandlerType.GenericTypeArguments[0])
                    .Invoke(null, [eventHandler]) as Delegate;
                eventInfo.AddEventHandler(instance, eventHandlerInvoker);
            }

            /// <summary>
            /// The event's T args are passed on as EventArgs unchanged, so Key_Fired can read their
            /// properties by reflection.
            /// </summary>
            private static EventHandler<T> Wrap<T>(EventHandler<EventArgs> eventHandler) where T : EventArgs
                => (sender, e) => eventHandler(sender, e);
        }
        public class EventTrigger : ScheduleTrigger
        {
            [JsonIgnore]
            private object _target;
            [JsonIgnore]
            private ModuleShared.ScheduleableEventAttribute _eventAttr;

            /// <summary>
            /// Firings that arrive while a chain runs are queued and replayed in order, so no
            /// event's data is lost.
            /// </summary>
            internal override bool QueueConcurrentFirings => true;

            [JsonIgnore]
            public EventInfo SourceEvent { get; private set; }
            public override string Description { get; set; }
            public override string Name { get; set; }
            public override int Order { get; set; }
            [JsonIgnore]
            public bool IsAvailable { get { return _eventAttr == null || _target == null || _eventAttr.IsEventAvailable(_target); } }
            public override Guid Id { get; set; } = Guid.NewGuid();
            public EventTrigger(EventInfo source, object target, string description, string name)
              : base(name, description)
            {
                // With a null source or target, only the name and description from the base
                // constructor are set. Nothing is subscribed and Emits is empty.
                if (source == null || target  == null) return;

                Name = name;
                Description = description;
                SourceEvent = source;
                _target = target;
                _eventAttr = source.GetCustomAttribute<ModuleShared.ScheduleableEventAttribute>();

                // Each time the source event is raised, Fire runs with the event's own args. Their
                // properties become keys in Key_Fired's event data.
                EventHandler<EventArgs> eventHandler = new(Fire);
                EventHandlerPusher.AddEventHandler(target, source, eventHandler);
            }
            public override IEnumerable<string> Emits
            {
                get
                {
                    if (SourceEvent == null)
                    {
                        return [];
                    }
                    if (SourceEvent.EventHandlerType.IsGenericType && SourceEvent.EventHandlerType.GetGenericTypeDefinition() == typeof(EventHandler<>))
                    {
                        Type eventType = SourceEvent.EventHandlerType.GenericTypeArguments.FirstOrDefault();
                        if (eventType == null) return [];
                        // Lists only the properties that the args type declares itself. Inherited
                        // ones are left out, matching the keys that its own properties add in
                        // Key_Fired.
                        return eventType.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty).Select(Prop => Prop.Name);
                    }
                    return [];
                }
            }

        }

        /// <summary>
        /// Describes one task parameter as it is shown for editing. Consumes creates it and fills
        /// in the lock fields.
        /// </summary>
        public class ScheduleTaskParameter
        {
            public string Name { get; private set; }
            public string DisplayName { get; private set; }
            public string Description { get; private set; }
            public string Placeholder { get; private set; }
            public string Suffix { get; private set; }
            public string ValueType { get; set; }
            public Dictionary<string, string> EnumValues { get; set; }
            public ModuleShared.StringSelectionSourceAttribute SelectionSource { get; set; }
            public string InputType { get; set; }

            public bool Locked { get; set; }
            public string LockedReason { get; set; }

            public string LockedValue { get; set; }

            /// <summary>
            /// Creates an initialized instance of this class using the given ParameterInfo.
            /// </summary>
            /// <param name="p">An instance of ParameterInfo.</param>
            public static ScheduleTaskParameter FromMethodParam(ParameterInfo p)
            {
                var ValueType = p.ParameterType.GetFriendlyTypeName(false);
                // The input type starts from the type-name mapping. A DisplayFieldType attribute
                // replaces it, and an enum parameter sets "Enum" in place of both.
                var InputType = WebServer.WebMethods.GetInputType(ValueType);
                Dictionary<string, string> EnumValues = null;

                // Check for an explicit [DisplayFieldType] attribute on the parameter
                var displayFieldAttr = p.GetCustomAttribute<ModuleShared.DisplayFieldTypeAttribute>();
                if (displayFieldAttr != null) {
                    InputType = displayFieldAttr.DisplayFieldType;
                }

                if (p.ParameterType.IsEnum)
                {
                    EnumValues = new Dictionary<string, string>();

                    var underlying = Enum.GetUnderlyingType(p.ParameterType);
                    var fields = p.ParameterType.GetFields(BindingFlags.Static | BindingFlags.Public);
                    foreach (var field in fields)
                    {
                        if (field.GetCustomAttribute<ModuleShared.IgnoreSettingAttribute>() != null) continue;

                        var name = field.GetCustomAttribute<ModuleShared.EnumDisplayNameAttribute>();
                        var value = (name == null ? field.Name : name.DisplayName);
                        // Keys are the member's numeric value as a string and values are its
                        // display name: a member Fast = 2 shown as "Quick" gives "2" → "Quick".
                        // Members with IgnoreSetting are left out, and two members with the same
                        // value make Add throw.
                        var key = Convert.ChangeType(field.GetValue(null), underlying).ToString();
                        EnumValues.Add(key, value);
                    }
                    InputType = "Enum";
                }


                // Without a ParameterDescription attribute, the description, placeholder and
                // suffix are all empty strings.
                var Description = p.GetCustomAttribute<ModuleShared.ParameterDescriptionAttribute>();
                return new ScheduleTaskParameter(){
                    Name = p.Name,
                    Description = Description?.Description ?? "",
                    Placeholder = Description?.Placeholder ?? "",
                    Suffix = Description?.Suffix ?? "",
                    ValueType = ValueType,
                    InputType = InputType,
                    EnumValues = EnumValues,
                };
            }
            public ScheduleTaskParameter() { }
        }
        /// <summary>
        /// One entry in the task registry, created by AddSchedulableMethod and looked up by
        /// Key_Fired through the trigger entry's TaskMethodName.
        /// </summary>
        public class ScheduleMethodInfo
        {
            public MethodInfo Method { get; set; }
            public string Name { get; set; }
            public string DisplayName { get; set; }
            public string Description { get; set; }
            public string Category { get; set; }
            public string DisplayFormat { get; set; }
            public object Context { get; set; }
            public int Order { get; set; }
            [JsonIgnore] public bool Hidden { get; set; }
            [JsonIgnore] public Func<object, bool> TaskAvailableDelegate { get; set; } // set when there is a TaskAvailableDelegate specified in ScheduleableTaskAttribute
            /// <summary>
            /// Calls the availability delegate with Context on every read, so the result can change
            /// over time.
            /// </summary>
            [JsonIgnore] public bool IsAvailable => TaskAvailableDelegate == null || TaskAvailableDelegate.Invoke(Context);
            public bool CanBeWaited { get; set; }
            [JsonIgnore] public ModuleShared.ScheduleableTaskAttribute BaseTask { get; internal set; }
            [JsonIgnore] public Func<object, IReadOnlyDictionary<string, ModuleShared.LockedParamInfo>>? LockedParamsDelegate { get; set; }
            [JsonIgnore] public Func<object, string>? NoticeDelegate { get; set; }
            /// <summary>
            /// Computed on every read, and null when no notice delegate was found.
            /// </summary>
            public string? Notice => NoticeDelegate?.Invoke(Context);

            public IEnumerable<ScheduleTaskParameter> Consumes
            {
                get
                {
                    // An entry without a method exposes no parameters.
                    if (Method is null) return [];
                    var locked = LockedParamsDelegate?.Invoke(Context) ?? new Dictionary<string, ModuleShared.LockedParamInfo>();
                    // TriggerInfo parameters are left out because Key_Fired fills them in itself.
                    // The locked-parameter delegate is called once per read of Consumes, and each
                    // parameter matching a locked name is marked with the reason and value given.
                    return Method.GetAPIParameters().Where(p => p.ParameterType != typeof(ModuleShared.TriggerInfo))
                        .Select(p => {
                            var stp = ScheduleTaskParameter.FromMethodParam(p);
                            if (locked.TryGetValue(p.Name, out var info))
                            {
                                stp.Locked = true;
                                stp.LockedReason = info.Reason;
                                stp.LockedValue = info.Value;
                            }
                            return stp;
                        });
                }
            }
        }
        #endregion

        /// <summary>
        /// Carries the time of a time-based firing. It reaches task parameters as the "Time" event
        /// value.
        /// </summary>
        public class TimeTriggerEventArgs : EventArgs {
            public TimeTriggerEventArgs(DateTime time) {
                // For scheduled minutes this is the unshifted minute. For RunImmediately it is the
                // current scheduler time, seconds included.
                Time = time;
            }

            public DateTime Time { get; private set; }
        }


        /// <summary>
        /// A time-based trigger that can be tested at a specific point in time.
        /// </summary>
        public interface ITimeTestableTrigger
        {
            /// <summary>
            /// RunMinute selects triggers through this interface and passes in the minute shifted
            /// by the configured offset.
            /// </summary>
            bool Test(DateTime Comparison );
        }
    }



}
