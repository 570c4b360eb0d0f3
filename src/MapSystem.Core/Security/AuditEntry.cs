/*
 * Positional record with value equality holding one audited action's timestamp text, user, IP,
 * action, integer status and node.
 */
namespace MapSystem.Core.Security;

public sealed record AuditEntry(
    string Utc,
    string User,
    string Ip,
    string Action,
    int Status,
    string Node
);
