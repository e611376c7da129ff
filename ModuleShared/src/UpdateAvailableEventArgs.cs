/*
 * Carries the version, patch and build date of a new and an old build to event handlers, and
 * derives whether they differ only by patch.
 */
using System;

namespace ModuleShared.PluginFeatures;

public class UpdateAvailableEventArgs : EventArgs
{
    public UpdateAvailableEventArgs(Version newVersion, string newPatch, DateTime buildDate, Version oldVersion,
        string oldPatch, DateTime oldBuildDate)
    {
        NewVersion = newVersion;
        NewPatch = newPatch;
        BuildDate = buildDate;
        OldVersion = oldVersion;
        OldPatch = oldPatch;
        OldBuildDate = oldBuildDate;
    }

    public Version NewVersion { get; }
    public string NewPatch { get; }
    public DateTime BuildDate { get; }
    public Version OldVersion { get; }
    public string OldPatch { get; }
    public DateTime OldBuildDate { get; }

    /// <summary>
    /// True only when versions are equal and patch strings differ by case-sensitive value: 1.2 "a"
    /// versus 1.2 "b" gives true, while 1.3 versus 1.2 gives false whatever the patches are.
    /// </summary>
    public bool IsPatchOnly => NewVersion.Equals(OldVersion) && NewPatch != OldPatch;
}
