namespace DomainTrail.Core.Parsing;

/// <summary>
/// Defaults: logons are not included and there are no extra privileged groups.
/// </summary>
public sealed class ParserOptions
{
    public bool IncludeLogons { get; set; }

    /// <summary>Administrative groups the operator added in settings.</summary>
    public IReadOnlyCollection<string> ExtraPrivilegedGroups { get; set; } = [];
}
