// Stand-in for the SteamCMD plugin (not part of this project): it registers a Steamcmdhelper feature,
// and "installing" an app writes the app's dedicated server stand-in (an embedded script) into
// <WorkingDirectory>/<app id>/, reporting SteamCMD-like output and progress as the real helper's
// events do.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ModuleShared;

namespace steamcmdplugin
{
    public class PluginMain(IFeatureManager features, IRunningTasksManager tasks) : AMPPlugin
    {
        public override Task<WebMethodsBase> InitAsync()
        {
            features.RegisterFeature(new Steamcmdhelper(tasks));
            return Task.FromResult<WebMethodsBase>(null);
        }
    }

    public class ConsoleOutputEventArgs(string data) : EventArgs
    {
        public string Data { get; } = data;
    }

    public class Steamcmdhelper(IRunningTasksManager tasks)
    {
        /// <summary>The apps this stand-in can install, by Steam app id, with the server file each one gets.</summary>
        private static readonly Dictionary<int, string> ServerFiles = new() { [556450] = "TheForestDedicatedServer" };

        public class AppInfo
        {
            public int ID { get; set; }
        }

        public class UpdateProgressChangedEventArgs(double progress, bool finished, bool error) : EventArgs
        {
            public double Progress { get; } = progress;
            public bool Finished { get; } = finished;
            public bool Error { get; } = error;
        }

        public AppInfo CurrentApp { get; set; }
        public string WorkingDirectory { get; set; } = ".";

        public event EventHandler<ConsoleOutputEventArgs> SteamCMDConsoleOutput;
        public event EventHandler<UpdateProgressChangedEventArgs> UpdateProgressChange;

        public AppInfo GetAppInfo(int id) => new() { ID = id };

        public RunningTask UpdateAndInstallApplication(string name)
        {
            RunningTask task = tasks.CreateTask($"Updating {name}", $"Installing app {CurrentApp.ID} through SteamCMD", false, false);
            int app = CurrentApp.ID;
            string target = Path.Combine(WorkingDirectory, app.ToString());
            _ = Task.Run(async () =>
            {
                void Output(string line) => SteamCMDConsoleOutput?.Invoke(this, new ConsoleOutputEventArgs(line));
                try
                {
                    Output($"Update state (0x3) reconfiguring, progress: 0.00 (0 / 1)");
                    if (!ServerFiles.TryGetValue(app, out string file))
                        throw new InvalidOperationException($"No subscription for app {app}");
                    Directory.CreateDirectory(target);
                    string path = Path.Combine(target, file);
                    await using (Stream source = typeof(Steamcmdhelper).Assembly.GetManifestResourceStream(file))
                    await using (FileStream copy = File.Create(path))
                        await source.CopyToAsync(copy);
                    if (!OperatingSystem.IsWindows())
                        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
                    Output($"Update state (0x61) downloading, progress: 100.00 (1 / 1)");
                    task.UpdateProgress(100);
                    Output($"Success! App '{app}' fully installed.");
                    task.Complete();
                    UpdateProgressChange?.Invoke(this, new UpdateProgressChangedEventArgs(100, true, false));
                }
                catch (Exception ex)
                {
                    Output($"Error! App '{app}' state is 0x202 after update job: {ex.Message}");
                    task.Fail(ex.Message);
                    UpdateProgressChange?.Invoke(this, new UpdateProgressChangedEventArgs(0, false, true));
                }
            });
            return task;
        }
    }
}
