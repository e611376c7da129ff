/*
 * Defines the result values that module calls return: a plain pass/fail ActionResult, a typed
 * ActionResult<T> that also carries a value, and RunningTask, a result for work that goes on after
 * the call returns. RunningTask keeps Status in step with its State, tells its tasks manager and
 * its listeners about each change, and completes an awaitable once it reaches a final state.
 * Implicit conversions let a method return a bool or a bare value wherever a result is expected.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ModuleShared
{
    /// <summary>Text that is shown as it is (not translated).</summary>
    public readonly record struct RawString(string Value)
    {
        /// <summary>
        /// The conversion from string is explicit, so a plain string never becomes raw text without
        /// a cast; the one back to string is implicit, so a RawString goes wherever a string is
        /// taken.
        /// </summary>
        public static explicit operator RawString(string value) => new(value);
        public static implicit operator string(RawString value) => value.Value;
        public override string ToString() => Value;
    }

    public class ActionResult
    {
        public bool Status { get; set; }
        public string Reason { get; set; }
        public string SupportURL { get; set; }
        public string SupportTitle { get; set; }
        /// <summary>
        /// JsonIgnore keeps this flag out of the serialized result; only AccessDeniedReason sets
        /// it.
        /// </summary>
        [JsonIgnore] public bool AccessDenied { get; set; }

        /// <summary>
        /// Success and Failure are properties that build a new instance on every read, so a caller
        /// that changes one does not change the next.
        /// </summary>
        public static ActionResult Success => new() { Status = true };
        public static ActionResult Failure => new() { Status = false };
        public static ActionResult FailureReason(string reason) => new() { Status = false, Reason = reason };
        public static ActionResult FailureReason(string reason, string supportURL, string supportTitle) => new() { Status = false, Reason = reason, SupportURL = supportURL, SupportTitle = supportTitle };
        /// <summary>
        /// The raw text is passed through unchanged to the string overload.
        /// </summary>
        public static ActionResult FailureReason(RawString reason) => FailureReason(reason.Value);
        public static ActionResult AccessDeniedReason(string reason) => new() { Status = false, Reason = reason, AccessDenied = true };
        public static ActionResult FromBool(bool status) => new() { Status = status };
        /// <summary>
        /// Lets a method declared to return ActionResult simply return true or false.
        /// </summary>
        public static implicit operator ActionResult(bool status) => FromBool(status);
    }

    public record ActionResult<T>
    {
        public bool Status { get; init; }
        public string Reason { get; init; }
        public T Result { get; init; }
        public string Note { get; init; }
        public string SupportURL { get; init; }
        public string SupportTitle { get; init; }

        public static ActionResult<T> Success(T result) => new() { Status = true, Result = result };
        public static ActionResult<T> FailureReason(string reason) => new() { Status = false, Reason = reason };
        public static ActionResult<T> FailureReason(string reason, string supportUrl, string supportTitle) => new() { Status = false, Reason = reason, SupportURL = supportUrl, SupportTitle = supportTitle };
        /// <summary>
        /// Builds the same result as FailureReason, since this type has no access-denied flag.
        /// </summary>
        public static ActionResult<T> AccessDeniedReason(string reason) => FailureReason(reason);
        /// <summary>
        /// Copies only Status and Reason; the support link and title are not carried over, and
        /// Result stays at its default.
        /// </summary>
        public static ActionResult<T> FromActionResult(ActionResult result) => new() { Status = result.Status, Reason = result.Reason };
        public static implicit operator ActionResult<T>(T result) => Success(result);
        /// <summary>
        /// Converting back likewise keeps only Status and Reason, dropping Result, Note and the
        /// support link.
        /// </summary>
        public static implicit operator ActionResult(ActionResult<T> result) => new() { Status = result.Status, Reason = result.Reason };
    }

    /// <summary>
    /// Completed and Crashed share their values with Complete and Failed, so a comparison against
    /// either name matches.
    /// </summary>
    public enum TaskState { Pending, Running, Complete, Completed = Complete, Failed, Crashed = Failed, Cancelled }

    public class TaskStateChangedEventArgs(TaskState newState) : EventArgs
    {
        public TaskState NewState { get; } = newState;
    }

    /// <summary>
    /// A piece of work that runs on after the call that started it. It is an ActionResult whose
    /// Status follows its State; the tasks manager that made it pushes its changes.
    /// </summary>
    public class RunningTask : ActionResult
    {
        [JsonIgnore] private readonly IRunningTasksManager manager;
        /// <summary>
        /// RunContinuationsAsynchronously keeps code that awaits WaitForCompletionAsync from
        /// running inline inside the State setter, ahead of the manager push and the StateChanged
        /// event.
        /// </summary>
        private readonly TaskCompletionSource<TaskState> done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// A new task starts as Running, which matches the true Status set in the constructor.
        /// </summary>
        private TaskState state = TaskState.Running;
        private bool updates;

        /// <summary>
        /// A task built without a manager skips every PushTaskUpdates call, because each one goes
        /// through manager?.
        /// </summary>
        public RunningTask() : this(null) { }
        public RunningTask(IRunningTasksManager manager)
        {
            this.manager = manager;
            Status = true;
            StartTime = DateTime.UtcNow;
        }

        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Description { get; set; }
        public string StateMessage { get; set; }
        public bool IsCancellable { get; set; }
        public bool IsIndeterminate { get; set; }
        public bool IsPrimaryTask { get; set; }
        public bool Hidden { get; set; }
        public Guid? OwnerId { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public double Progress { get; private set; }
        public DateTime LastUpdated { get; private set; } = DateTime.UtcNow;

        public TaskState State
        {
            get => state;
            set
            {
                // Assigning the current state returns at once, with no timestamp, push or event.
                if (state == value) return;
                state = value;
                // Status turns false only for Failed and Cancelled; Complete, Pending and Running
                // leave it true.
                Status = value != TaskState.Failed && value != TaskState.Cancelled;
                LastUpdated = DateTime.UtcNow;
                // Final states stamp EndTime and release waiters. TrySetResult does not throw on a
                // later move to another final state, but the waiters keep the first one.
                if (value != TaskState.Running && value != TaskState.Pending)
                {
                    EndTime = DateTime.UtcNow;
                    done.TrySetResult(value);
                }
                // The manager is told before StateChanged listeners run, and without rate
                // limiting.
                manager?.PushTaskUpdates(this);
                StateChanged?.Invoke(this, new TaskStateChangedEventArgs(value));
            }
        }

        public event EventHandler<TaskStateChangedEventArgs> StateChanged;
        public event EventHandler<EventArgs> ProgressChanged;
        public event EventHandler<EventArgs> OnCancel;

        /// <summary>Asks for progress changes to be raised as events.</summary>
        public void EnableUpdates() => updates = true;

        public void UpdateProgress(double progress, string message = null)
        {
            Progress = progress;
            if (message != null) StateMessage = message;
            LastUpdated = DateTime.UtcNow;
            // Progress pushes ask for rate limiting, unlike state changes. The event fires only
            // after EnableUpdates has been called.
            manager?.PushTaskUpdates(this, true);
            if (updates) ProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A null message keeps the earlier StateMessage. Progress goes to 100 before State
        /// changes, so the final push already shows a full bar.
        /// </summary>
        public void Complete(string message = null) { StateMessage = message ?? StateMessage; Progress = 100; State = TaskState.Complete; }
        public void Fail(string reason) { Reason = StateMessage = reason; State = TaskState.Failed; }
        /// <summary>Ends the task in the given state: completed, or failed with the message as its reason.</summary>
        public void End(TaskState state, string message = null)
        {
            if (state == TaskState.Completed) Complete(message);
            else { Status = false; Reason = StateMessage = message; State = state; }
        }

        /// <summary>
        /// Refuses unless the task is cancellable and still Running. OnCancel is raised before
        /// State becomes Cancelled, so handlers still see Running.
        /// </summary>
        public ActionResult Cancel()
        {
            if (!IsCancellable || state != TaskState.Running)
                return ActionResult.FailureReason("This task cannot be cancelled.");
            OnCancel?.Invoke(this, EventArgs.Empty);
            State = TaskState.Cancelled;
            return ActionResult.Success;
        }

        /// <summary>
        /// The token cancels only this wait, not the task itself.
        /// </summary>
        public Task<TaskState> WaitForCompletionAsync(CancellationToken token = default) => done.Task.WaitAsync(token);

        /// <summary>
        /// new hides the base statics, so RunningTask.Success gives a finished task with no manager
        /// and FailureReason gives a failed one.
        /// </summary>
        public static new RunningTask Success => new() { State = TaskState.Complete };
        public static new RunningTask FailureReason(string reason)
        {
            var task = new RunningTask();
            task.Fail(reason);
            return task;
        }
    }
}
