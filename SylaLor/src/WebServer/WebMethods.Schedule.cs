/*
 * Exposes schedule editing and user and session administration as JSON web methods, each guarded
 * by permission attributes. The schedule methods work on the shared `schedule` object. Its
 * ScheduleData maps trigger Ids to triggers, and each trigger holds a Tasks map of entries keyed
 * by task Id. Most methods that change state first look up the trigger and, where needed, the
 * task, returning a FailureReason when the lookup fails. They then mutate the stored object and
 * push PushMessage_ScheduleModified through messagePusher so clients refresh, and the task methods
 * and DeleteTrigger also call schedule.SaveSchedule. The user and session methods delegate to
 * LocalWebServer, resolved from the container, and to auth.
 */
using SylaLor.Authentication;
using ModuleShared;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Unity;

namespace SylaLor.WebServer
{
    public partial class WebMethods : WebMethodsBase
    {
        [JSONMethod]
        [RequiresPermissions(SchedulerPermissions.ViewSchedule)]
        public ScheduleInfo GetScheduleData()
        {
            // Collects the method name of every task under every populated trigger into a set.
            // ReferencedMethods below then includes methods that are hidden or unavailable but
            // still used by existing tasks, and repeated names collapse to one.
            var referencedMethodNames = schedule.ScheduleData.Values.SelectMany(t => t.Tasks.Values).Select(td => td.TaskMethodName).ToHashSet();

            // AvailableTriggers leaves out any trigger already in ScheduleData, so a trigger
            // cannot be offered for creation twice. Only AvailableMethods and AvailableTriggers
            // are sorted by description. All four lists are lazy LINQ sequences, so they are
            // evaluated when the result is enumerated rather than here.
            return new ScheduleInfo()
            {
                AvailableMethods = schedule.ScheduleMethods
                    .Where(m => !m.Value.Hidden && m.Value.IsAvailable)
                    .Select(kvp => APIMethodInfo.FromMethod(kvp.Value))
                    .OrderBy(sm => sm.Description),
                ReferencedMethods = schedule.ScheduleMethods
                    .Where(m => referencedMethodNames.Contains(m.Key))
                    .Select(kvp => APIMethodInfo.FromMethod(kvp.Value)),
                AvailableTriggers = schedule.AvailableTriggers.Where(t => !schedule.ScheduleData.ContainsKey(t.Id) && !t.Hidden && !t.HideFromCreation && t.IsAvailable)
                    .Select(sd => sd.AsTriggerInfo())
                    .OrderBy(sd => sd.Description),
                PopulatedTriggers = schedule.ScheduleData.Values.Where(v => !v.Hidden)
                    .Select(sd => sd.AsTriggerInfo())
            };
        }

        [JSONMethod]
        [RequiresPermissions(SchedulerPermissions.CreateTrigger)]
        public ActionResult AddEventTrigger(Guid triggerId)
        {
            // Event triggers come from the AvailableTriggers list, and the instance found here is
            // the one added, keyed by its own Id.
            var trigger = schedule.AvailableTriggers.Find(t => t.Id == triggerId);
            if (trigger == null)
                return ActionResult.FailureReason("No such trigger with the specified Event ID exists");

            // Each available trigger can be populated at most once, which matches the filter
            // GetScheduleData applies to AvailableTriggers.
            if (schedule.ScheduleData.ContainsKey(trigger.Id))
                return ActionResult.FailureReason("This trigger has already been added.");

            schedule.AddNewTrigger(trigger);
            // The schedule-modified push goes out with the InstanceKeyed message type, cast to
            // int, like every other change in this file.
            messagePusher.Push(PushMessage_ScheduleModified, (int)PushMessageType.InstanceKeyed);
            return ActionResult.Success;
        }

        [JSONMethod]
        [RequiresPermissions(SchedulerPermissions.CreateTrigger)]
        public ActionResult RunEventTriggerImmediately(Guid triggerId)
        {
            // Whatever RunImmediately returns, including its failure reasons, is passed back to
            // the caller unchanged.
            return schedule.RunImmediately(triggerId);
        }

        [JSONMethod]
        [RequiresPermissions(SchedulerPermissions.CreateTrigger)]
        public ActionResult AddIntervalTrigger(int[] months, int[] days, int[] hours, int[] minutes, int[] daysOfMonth, string description)
        {
            // Each Match array lists the values the trigger matches for that field. The arrays are
            // stored exactly as they are received, and the name is fixed while the description
            // comes from the caller.
            var trigger = new Scheduler.TimeIntervalTrigger("Interval Trigger", description)
            {
                MatchMonths = months,
                MatchDays = days,
                MatchHours = hours,
                MatchMinutes = minutes,
                MatchDaysOfMonth = daysOfMonth
            };
            log.Activity($"Adding interval trigger '{description}'");

            schedule.AddNewTrigger(trigger);
            messagePusher.Push(PushMessage_ScheduleModified, (int)PushMessageType.InstanceKeyed);
            return ActionResult.Success;
        }

        [JSONMethod]
        [RequiresPermissions(SchedulerPermissions.ViewSchedule)]
        public Scheduler.TimeIntervalTrigger GetTimeIntervalTrigger(Guid Id)
        {
            // Returns null both for an unknown Id and for a trigger of another kind, because `as`
            // yields null on a type mismatch.
            if (!schedule.ScheduleData.TryGetValue(Id, out var trigger))
                return null;

            return trigger as Scheduler.TimeIntervalTrigger;
        }

        [JSONMethod]
        [RequiresPermissions(SchedulerPermissions.EditTrigger)]
        public ActionResult EditIntervalTrigger(Guid Id, int[] months, int[] days, int[] hours, int[] minutes, int[] daysOfMonth, string description)
        {
            if (!schedule.ScheduleData.TryGetValue(Id, out var trigger))
                return ActionResult.FailureReason($"No such schedule trigger with Id {Id}");

            // The activity is logged before the type check, so a request against a non-interval
            // trigger is logged even though it then fails.
            log.Activity($"Editing interval trigger '{description}'");
            if (trigger is not Scheduler.TimeIntervalTrigger t)
                return ActionResult.FailureReason("This trigger is not a time interval trigger.");

            // Every field is overwritten on the stored instance, so a caller must send the
            // complete set of arrays, including the ones it did not change.
            t.MatchMonths = months;
            t.MatchDays = days;
            t.MatchHours = hours;
            t.MatchMinutes = minutes;
            t.MatchDaysOfMonth = daysOfMonth;
            t.Description = description;

            // EditTrigger receives the same object that is already held in ScheduleData, after its
            // fields have been replaced.
            schedule.EditTrigger(t);
            messagePusher.Push(PushMessage_ScheduleModified, (int)PushMessageType.InstanceKeyed);
            return ActionResult.Success;
        }

        [JSONMethod]
        [RequiresPermissions(SchedulerPermissions.EditTrigger)]
        public ActionResult SetTriggerEnabled(Guid Id, bool Enabled)
        {
            if (!schedule.ScheduleData.TryGetValue(Id, out var trigger))
                return ActionResult.FailureReason($"No such schedule trigger with Id {Id}");

            // updateTrigger refers to the same stored object as trigger, so the flag change below
            // applies directly to the scheduled trigger.
            var updateTrigger = trigger;

            // A trigger flagged NotAvailableWithLicence is refused in both directions, so it
            // cannot be disabled through this method either.
            if (updateTrigger.EnabledState.HasFlag(ScheduleEnabledState.NotAvailableWithLicence))
                return ActionResult.FailureReason("This trigger is not available with the current licence and cannot be enabled.");


            // Only the Enabled bit is toggled and all other flags are kept. For example, a state
            // of Enabled plus another flag becomes just that other flag when Enabled is false.
            updateTrigger.EnabledState = Enabled
                ? updateTrigger.EnabledState | ScheduleEnabledState.Enabled
                : updateTrigger.EnabledState & ~ScheduleEnabledState.Enabled;

            schedule.EditTrigger(updateTrigger);
            messagePusher.Push(PushMessage_ScheduleModified, (int)PushMessageType.InstanceKeyed);
            return ActionResult.Success;
        }

        [JSONMethod]
        [RequiresPermissions(SchedulerPermissions.CreateTask)]
        public ActionResult AddTask(Guid TriggerID, string MethodID, Dictionary<string, string> ParameterMapping)
        {
            // Matches on each trigger's Id property rather than the dictionary key, and gives null
            // when nothing matches.
            var trigger = schedule.ScheduleData.Where(s => s.Value.Id == TriggerID).Select(s => s.Value).FirstOrDefault();
            if (trigger == null)
                return ActionResult.FailureReason("No such trigger with the specified ID");

            if (!schedule.ScheduleMethods.ContainsKey(MethodID))
                return ActionResult.FailureReason("No such method with the specified ID");

            // A new task starts enabled and unlocked, and its CreatedBy is set to the current
            // session's ID, which the ownership checks in the edit and delete methods compare
            // against.
            var newTask = new ScheduleEntryDefinition()
            {
                Id = Guid.NewGuid(),
                EnabledState = ScheduleEnabledState.Enabled,
                TaskMethodName = MethodID,
                ParameterMapping = ParameterMapping,
                Locked = false,
                CreatedBy = AmpSession.Current.SessionID,
                Order = !trigger.Tasks.IsEmpty ? trigger.Tasks.Max(t => t.Value.Order) + 10 : 0
            };


            // The key is a freshly generated Guid, so it will not collide with an existing task.
            trigger.Tasks.TryAdd(newTask.Id, newTask);
            messagePusher.Push(PushMessage_ScheduleModified, (int)PushMessageType.InstanceKeyed);
            schedule.SaveSchedule();
            return ActionResult.Success;
        }

        [JSONMethod]
        [RequiresPermissions(SchedulerPermissions.EditTask)]
        [OptionalPermissions(SchedulerPermissions.EditOtherUsersTasks)]
        public ActionResult EditTask(Guid TriggerID, Guid TaskID, Dictionary<string, string> ParameterMapping)
        {
            var trigger = schedule.ScheduleData.Where(s => s.Value.Id == TriggerID).Select(s => s.Value).FirstOrDefault();
            if (trigger == null)
                return ActionResult.FailureReason("No such trigger with the specified ID");


            // For a missing key, FirstOrDefault returns a default pair whose Value is null, so the
            // pattern fails and the method reports that no such task exists.
            if (trigger.Tasks.FirstOrDefault(t => t.Key == TaskID).Value is not ScheduleEntryDefinition task)
                return ActionResult.FailureReason("No such task with the specified ID");

            // The ownership check applies only when CreatedBy has a value. A task with no creator
            // can be edited by anyone holding EditTask; otherwise the caller needs the same
            // session ID or EditOtherUsersTasks.
            if (task.CreatedBy is Guid createdBy && task.CreatedBy.HasValue && createdBy != AmpSession.Current.SessionID && !AmpSession.Current.HasPermission(SchedulerPermissions.EditOtherUsersTasks))
                return ActionResult.FailureReason("This task belongs to another user and you do not have permission to edit it.");

            // The whole parameter mapping is replaced, so any key the caller leaves out is dropped
            // from the task.
            task.ParameterMapping = ParameterMapping;
            messagePusher.Push(PushMessage_ScheduleModified, (int)PushMessageType.InstanceKeyed);
            schedule.SaveSchedule();
            return ActionResult.Success;
        }

        [JSONMethod]
        [RequiresPermissions(SchedulerPermissions.EditTask)]
        [OptionalPermissions(SchedulerPermissions.EditOtherUsersTasks)]
        public ActionResult ChangeTaskOrder(Guid TriggerID, Guid TaskID, int NewOrder)
        {
            var trigger = schedule.ScheduleData.Where(s => s.Value.Id == TriggerID).Select(s => s.Value).FirstOrDefault();
            if (trigger == null)
                return ActionResult.FailureReason("No such trigger with the specified ID");

            if (trigger.Tasks.FirstOrDefault(t => t.Key == TaskID).Value is not ScheduleEntryDefinition task)
                return ActionResult.FailureReason("No such task with the specified ID");

            if (task.CreatedBy is Guid createdBy && task.CreatedBy.HasValue && createdBy != AmpSession.Current.SessionID && !AmpSession.Current.HasPermission(SchedulerPermissions.EditOtherUsersTasks))
                return ActionResult.FailureReason("This task belongs to another user and you do not have permission to edit it.");

            // Reordering also clears the task's last execution error and its reason.
            task.Order = NewOrder;
            task.LastExecuteError = false;
            task.LastErrorReason = null;

            // ReorderTasks runs only after the new Order has been stored, so it sees the updated
            // value.
            trigger.ReorderTasks();

            messagePusher.Push(PushMessage_ScheduleModified, (int)PushMessageType.InstanceKeyed);
            schedule.SaveSchedule();
            return ActionResult.Success;
        }

        [JSONMethod]
        [RequiresPermissions(SchedulerPermissions.DeleteTask)]
        [OptionalPermissions(SchedulerPermissions.EditOtherUsersTasks)]
        public ActionResult DeleteTask(Guid TriggerID, Guid TaskID)
        {
            var trigger = schedule.ScheduleData.Where(s => s.Value.Id == TriggerID).Select(s => s.Value).FirstOrDefault();
            if (trigger == null)
                return ActionResult.FailureReason("No such trigger with the specified ID");

            if (trigger.Tasks.FirstOrDefault(t => t.Key == TaskID).Value is not ScheduleEntryDefinition task)
                return ActionResult.FailureReason("No such task with the specified ID");

            if (task.CreatedBy is Guid createdBy && task.CreatedBy.HasValue && createdBy != AmpSession.Current.SessionID && !AmpSession.Current.HasPermission(SchedulerPermissions.EditOtherUsersTasks))
                return ActionResult.FailureReason("This task belongs to another user and you do not have permission to delete it.");

            // The removal result is discarded, and the trigger's tasks are reordered after the
            // task is gone.
            trigger.Tasks.TryRemove(TaskID, out _);
            trigger.ReorderTasks();

            messagePusher.Push(PushMessage_ScheduleModified, (int)PushMessageType.InstanceKeyed);
            schedule.SaveSchedule();
            return ActionResult.Success;
        }

        [JSONMethod]
        [RequiresPermissions(SchedulerPermissions.DeleteTask, SchedulerPermissions.DeleteTrigger)]
        public ActionResult DeleteTrigger(Guid TriggerID, IWebSession Session)
        {
            var trigger = schedule.ScheduleData.Where(s => s.Value.Id == TriggerID).Select(s => s.Value).FirstOrDefault();
            if (trigger == null)
                return ActionResult.FailureReason("No such trigger with the specified ID");

            // RemoveTrigger receives the instance found by the Id lookup above.
            schedule.RemoveTrigger(trigger);

            messagePusher.Push(PushMessage_ScheduleModified, (int)PushMessageType.InstanceKeyed);
            schedule.SaveSchedule();
            return ActionResult.Success;
        }



        [JSONMethod]
        [RequiresPermissions(UserManagementPermissions.ViewActiveSessions)]
        [OptionalPermissions(UserManagementPermissions.ViewOtherUsersSessions)]
        public IEnumerable<WebSessionSummary> GetActiveAMPSessions(IWebSession session)
        {
            // Callers see their own sessions, matched by username, or every session if they hold
            // ViewOtherUsersSessions. ToList evaluates the filter before the result is returned.
            return container
                .Resolve<LocalWebServer>()
                .GetActiveSessions()
                .Where(s => s.Username == session.Username || session.HasPermission(UserManagementPermissions.ViewOtherUsersSessions))
                .ToList();
        }

        [JSONMethod]
        [RequiresPermissions(UserManagementPermissions.EndUserSessions)]
        public void EndUserSession(Guid Id)
        {
            // Ends the session with the given Id through the running LocalWebServer.
            container
                .Resolve<LocalWebServer>()
                .EndSession(Id);
        }

        [JSONMethod]
        [RequiresPermissions(UserManagementPermissions.ViewUserInfo)]
        public async Task<IEnumerable<UserInfoSummary>> GetAMPUsersSummary()
        {
            // Awaits the full user list and projects each entry to a UserInfoSummary.
            return (await auth.GetUsers()).Select(UserInfoSummary.FromUserInfo);
        }

        [JSONMethod]
        [RequiresPermissions(UserManagementPermissions.ViewUserInfo)]
        public Task<UserInfo> GetAMPUserInfo(string Username)
        {
            // The auth task is returned directly, without awaiting it here.
            return auth.GetUserInfo(Username);
        }

        [JSONMethod]
        [RequiresPermissions(UserManagementPermissions.ViewUserInfo)]
        public Task<IEnumerable<UserInfo>> GetAllAMPUserInfo()
        {
            return auth.GetUsers();
        }

        [JSONMethod]
        [RequiresPermissions(UserManagementPermissions.ChangeRoleMembership)]
        public Task<ActionResult> SetAMPUserRoleMembership(Guid UserId, Guid RoleId, bool IsMember)
        {
            // A false IsMember removes the user from the role and a true one adds them. Both calls
            // pass RoleId before UserId.
            if (!IsMember)
                return auth.RemoveMember(RoleId, UserId);
            else
                return auth.AddMember(RoleId, UserId);
        }

        public void InvalidatePermissionsSpecCache()
        {
            // Forces a refresh by passing true to UpdatePermissionsSpec. Unlike the methods above,
            // it has no JSONMethod or permission attribute.
            UpdatePermissionsSpec(true);
        }
    }
}
