/*
 * Holds the data a scheduler works with: triggers with their ordered task entries, the attributes
 * that mark methods as schedulable tasks and events as triggers, and the default schedules a
 * module can offer. ScheduleEntryDefinition links a trigger to a task method by name and maps the
 * trigger's data onto that method's parameters.
 */
using System;
using System.Collections.Generic;

namespace ModuleShared
{
    /// <summary>
    /// Flags combine, so Enabled | RunOnce | RemoveOnComplete = 7; Disabled is 0, the absence of
    /// every flag.
    /// </summary>
    [Flags]
    public enum ScheduleEnabledState { Disabled = 0, Enabled = 1, RunOnce = 2, RemoveOnComplete = 4, IsPro = 8, NotAvailableWithLicence = 16 }

    public enum ScheduleErrorBehaviour { Stop, Continue }

    /// <summary>One task of a trigger, with how the trigger's data fills its parameters.</summary>
    public class ScheduleEntryDefinition
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public ScheduleEnabledState EnabledState { get; set; } = ScheduleEnabledState.Enabled;
        public string TaskMethodName { get; set; }
        /// <summary>
        /// Starts empty rather than null, so a new entry can be filled in without a null check.
        /// </summary>
        public Dictionary<string, string> ParameterMapping { get; set; } = new();
        public bool Locked { get; set; }
        public Guid? CreatedBy { get; set; }
        public int Order { get; set; }
        public bool LastExecuteError { get; set; }
        public string LastErrorReason { get; set; }
        /// <summary>
        /// Defaults to Stop for entries that do not set it.
        /// </summary>
        public ScheduleErrorBehaviour ErrorBehaviour { get; set; } = ScheduleErrorBehaviour.Stop;
    }

    public class TriggerInfo
    {
        public string Id { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public string TriggerType { get; set; }
        public IEnumerable<string> Emits { get; set; }
        public IEnumerable<ScheduleEntryDefinition> Tasks { get; set; }
        public ScheduleEnabledState EnabledState { get; set; }
        public DateTime? LastRun { get; set; }
    }

    /// <summary>Marks a method that the scheduler may run as a task.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ScheduleableTaskAttribute(string Description, string Category = null) : Attribute
    {
        public string Description { get; } = Description;
        public string Category { get; } = Category;
        /// <summary>
        /// These are kept as member names rather than delegates, because attribute arguments must
        /// be constants.
        /// </summary>
        public string TaskAvailableDelegateName { get; set; }
        public string LockedParamsDelegateName { get; set; }
        public string TaskNoticeDelegateName { get; set; }
        public string DisplayFormat { get; set; }
        public bool JumpForwardOnFailure { get; set; }
        public bool JumpToIfFailure { get; set; }
    }

    /// <summary>Marks an event that can trigger scheduled tasks.</summary>
    [AttributeUsage(AttributeTargets.Event)]
    public class ScheduleableEventAttribute(string Description) : Attribute
    {
        public string Description { get; } = Description;
        /// <summary>Names a static Func&lt;object, bool&gt; of the declaring type that says whether the event can fire.</summary>
        public string AvailableDelegateName { get; set; }
        public bool IsEventAvailable(object target)
        {
            // With no name set, the event is always available. Otherwise a static method of that
            // name on the target's runtime type is called with the target as its only argument,
            // and its result is cast to bool. When no such method exists, the event also counts as
            // available.
            if (string.IsNullOrEmpty(AvailableDelegateName)) return true;
            var method = target.GetType().GetMethod(AvailableDelegateName, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            return method == null || (bool)method.Invoke(null, [target]);
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RunTaskAsynchronouslyAttribute : Attribute { }

    public class LockedParamInfo
    {
        public string Reason { get; set; }
        public string Value { get; set; }
    }

    public class DefaultScheduleSpec
    {
        public bool IsEventTrigger { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// There is one array per time field; the scheduler matches against the values they hold.
        /// </summary>
        public int[] MatchMinutes { get; set; }
        public int[] MatchHours { get; set; }
        public int[] MatchDays { get; set; }
        public int[] MatchDaysOfMonth { get; set; }
        public int[] MatchMonths { get; set; }
        /// <summary>
        /// Starts as an empty list, so a spec with no tasks still enumerates safely.
        /// </summary>
        public List<ScheduleEntryDefinition> Tasks { get; set; } = new();
    }

    /// <summary>Offers schedules that a new instance starts with (disabled).</summary>
    public interface IDefaultScheduleProvider
    {
        IEnumerable<DefaultScheduleSpec> GetDefaultSchedules();
    }
}
