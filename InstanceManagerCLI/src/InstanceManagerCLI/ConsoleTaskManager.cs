/*
 * Supplies a console task manager that only builds tasks; lookups return null, and dismissal,
 * updates and removal do nothing.
 */
using ModuleShared;
using System;

namespace InstanceManagerCLI
{
	internal class ConsoleTaskManager : IRunningTasksManager
	{
		public RunningTask CreateTask(string Name, string Description = "", bool Cancellable = false, bool Indeterminate = false, bool PrimaryTask = false, Guid? WithId = null, bool Hidden = false, bool DontPropagate = false)
		{
			var task = new RunningTask(this);
			task.Name = Name;
			task.Description = Description;
			// A new Guid is used even when WithId is supplied, and the other flags are ignored.
			task.Id = Guid.NewGuid();
			return task;
		}

		public ActionResult DismissAll(Guid userId, bool otherUsers = false)
		{
			return ActionResult.Success;
		}

		public RunningTask GetTaskByID(Guid Id)
		{
			return null;
		}

		public void PushTaskUpdates(RunningTask Task, bool RateLimit = false)
		{
		}

		public void RemoveTask(RunningTask Task)
		{
		}
	}
}
