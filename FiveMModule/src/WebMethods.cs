using ModuleShared;

namespace FiveMModule;

/// <summary>The module's API methods: none beyond the core's.</summary>
public class WebMethods : WebMethodsBase { }
