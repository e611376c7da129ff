/*
 * Downloads a server build and unpacks it into server-bin under the given base directory,
 * reporting through a RunningTask that Update returns at once while a background task does the
 * work. The address is made from ReleaseServerURL, the lower-cased release stream and the
 * lower-cased platform OS; any failure on the way marks the task failed instead of throwing to the
 * caller.
 */
using System.IO.Compression;
using ModuleShared;

namespace FiveMModule;

/// <summary>Downloads the server build of the chosen release stream and unpacks it into server-bin, as a task.</summary>
public class Updater(IPlatformInfo platform, IRunningTasksManager taskManager, IPluginMessagePusher messages, ILogger log, FiveMConfig settings)
{
    /// <summary>
    /// One static client is shared by every update, so repeated updates reuse its connections.
    /// </summary>
    private static readonly HttpClient http = new();

    /// <summary>The build is {ReleaseServerURL}/{stream}/{platform}.zip, for example ".../recommended/linux.zip".</summary>
    public RunningTask Update(string baseDir)
    {
        string stream = settings.ServerSettings.UpdateReleaseStream.ToString().ToLower();
        string url = $"{settings.ServerSettings.ReleaseServerURL.TrimEnd('/')}/{stream}/{platform.OS.ToString().ToLower()}.zip";
        RunningTask task = taskManager.CreateTask("Updating FiveM", $"Downloading the {stream} server build", false, true);
        // Not awaited: the caller sees progress, completion or failure only through the returned
        // task.
        _ = Task.Run(async () =>
        {
            string archive = Path.GetTempFileName();
            try
            {
                log.Info($"Downloading FiveM from {url}");
                await using (FileStream file = File.Create(archive))
                    await (await http.GetStreamAsync(url)).CopyToAsync(file);
                task.UpdateProgress(50, "Unpacking");
                // Overwrite is on, so files already in server-bin are replaced by the archive's
                // copies; files the archive lacks stay.
                ZipFile.ExtractToDirectory(archive, Path.Combine(baseDir, "server-bin"), true);
                log.Info("FiveM is installed.");
                task.Complete("FiveM is installed.");
            }
            catch (Exception ex)
            {
                log.Error($"Unable to update FiveM: {ex.Message}");
                task.Fail($"Unable to update FiveM: {ex.Message}");
            }
            finally
            {
                // Runs on success and on failure, so the temporary archive never outlives the
                // attempt.
                File.Delete(archive);
            }
        });
        return task;
    }
}
