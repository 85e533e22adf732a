/*
 * Records for a compatibility issue, blocking or warning, and a toolkit turbo state.
 */
namespace Mirinor.OpenXR;

public sealed record CompatibilityIssue(bool BlocksApply,string Message,bool Warning=false);

public sealed record ToolkitTurboState(bool? Enabled,string Detail);
