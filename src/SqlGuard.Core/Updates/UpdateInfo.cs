/*
 * Manifest read by UpdateChecker, which requires Version and Url; Notes is optional.
 */
namespace SqlGuard.Core.Updates;

public class UpdateInfo
{
    public string? Version { get; set; }
    public string? Url { get; set; }
    public string? Notes { get; set; }
}
