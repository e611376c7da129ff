using Newtonsoft.Json;

namespace InstanceManagerPlugin
{
    using System;
    using System.Collections.Generic;
    using ModuleShared;

    /// <summary>
    /// A specification of an application that can be run using this module.
    /// </summary>
    public class ApplicationSpec
    {
        /// <summary>
        /// Gets or sets the identifier of this application spec.
        /// Used to reference it from the "site map" portion of this module.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the friendly name of this application spec - for when displayed to end users.
        /// </summary>
        public string FriendlyName { get; set; }

        /// <summary>
        /// Gets or sets a description of this application spec - for when displayed to end users.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the name of the module (or directory) which describes this process spec.
        /// For this reason, module names should never contain characters which are invalid in a filename/path.
        /// </summary>
        public string ModuleName { get; set; }

        /// <summary>
        /// Gets or sets the platforms supported by the app.
        /// </summary>
        public SupportedOS SupportedPlatforms { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether or not the app is support in a container.
        /// </summary>
        public ContainerSupport ContainerSupport { get; set; }

        /// <summary>
        ///     Gets or sets the reason why the application is not containable.
        /// </summary>
        public string ContainerReason { get; set; }

        /// <summary>
        /// Gets or sets the URL to which to redirect if the application needs additional setup steps.
        /// </summary>
        public string ExtraSetupStepsURI { get; set; }

        /// <summary>
        /// Gets or sets the resources used by this instance.
        /// </summary>
        public string ResourceUsageInfo { get; set; }

        /// <summary>
        /// The Image file path relative to the .../manifest/ directory
        /// </summary>
        public string DisplayImageSource { get; set; }

        /// <summary>
        ///     Gets or sets author info.
        /// </summary>
        public string Author { get; set; }

        /// <summary>
        /// Gets or sets the module settings.
        /// </summary>
        public Dictionary<string, string> Settings { get; set; } = new();

        public bool NoCommercialUsage { get; set; }

        internal string Origin { get; set; }
        /// <summary>
        /// Newtonsoft.Json serializes only public members by default, so this internal property
        /// stays out of JSON unless an explicit setting includes it. JsonIgnore keeps it out even
        /// then, so the hash is never written or read from JSON.
        /// </summary>
        [JsonIgnore]
        internal string FileHash { get; set; }
        public string DeprecatedReason { get; set; }
        public bool IsServiceSpec { get; set; }
        public bool IsMultiIPAware { get; set; }

        /// <inheritdoc />
        public override string ToString() => this.FriendlyName;
    }

    /// <summary>
    /// An ApplicationSpec that also carries service settings, port requirements and a container
    /// name. IsServiceSpec is a separate flag on the base class, and nothing here keeps it in step
    /// with this type.
    /// </summary>
    public class ServiceAppSpec: ApplicationSpec
    {
        public IEnumerable<DynamicSettingSpec> ServiceSettings { get; set; }
        public IEnumerable<PortRequirement> PortRequirements { get; set; }
        public string ContainerName { get; set; }
    }

    /// <summary>
    /// A lighter view of an ApplicationSpec for listing, built through FromSpec rather than by
    /// hand. It lacks the module name, the settings and the file hash.
    /// </summary>
    public class ApplicationSpecSummary
    {
        public Guid Id { get; set; }

        public string FriendlyName { get; set; }

        public string Description { get; set; }

        public SupportedOS SupportedPlatforms { get; set; }

        public ContainerSupport ContainerSupport { get; set; }

        public string ContainerReason { get; set; }

        public string ExtraSetupStepsURI { get; set; }

        public string ResourceUsageInfo { get; set; }

        public string DisplayImageSource { get; set; }

        public string Author { get; set; }

        public bool NoCommercialUsage { get; set; }

        /// <summary>
        /// Internal like the source property, so it is copied by FromSpec but skipped by default
        /// JSON serialization.
        /// </summary>
        internal string Origin { get; set; }

        public string DeprecatedReason { get; set; }
        public bool IsServiceSpec { get; set; }

        public override string ToString() => this.FriendlyName;

        /// <summary>
        /// Copies fields one by one, so a property added to both classes is lost in the summary
        /// unless it is also assigned here. Settings, FileHash, ModuleName and IsMultiIPAware are
        /// never copied. Reference values such as strings are shared with the original, not cloned.
        /// A null original throws NullReferenceException.
        /// </summary>
        public static ApplicationSpecSummary FromSpec(ApplicationSpec original) => new ApplicationSpecSummary
        {
            Id = original.Id,
            FriendlyName = original.FriendlyName,
            Description = original.Description,
            SupportedPlatforms = original.SupportedPlatforms,
            ContainerSupport = original.ContainerSupport,
            ContainerReason = original.ContainerReason,
            ExtraSetupStepsURI = original.ExtraSetupStepsURI,
            ResourceUsageInfo = original.ResourceUsageInfo,
            DisplayImageSource = original.DisplayImageSource,
            Author = original.Author,
            NoCommercialUsage = original.NoCommercialUsage,
            Origin = original.Origin,
            DeprecatedReason = original.DeprecatedReason,
            IsServiceSpec = original.IsServiceSpec,
        };
    }

    /// <summary>
    /// Records whether the instance with this identifier is running. Both fields are plain values,
    /// so a new record defaults to an empty Guid and false.
    /// </summary>
    public class InstanceStatus
    {
        public Guid InstanceID { get; set; }

        public bool Running { get; set; }
    }

    public class EndpointInfo
    {
        public string DisplayName { get; set; }

        public string Endpoint { get; set; }

        public string Uri { get; set; }
    }
}
