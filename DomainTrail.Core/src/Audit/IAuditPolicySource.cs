/*
 * Reads a domain controller's audit policy, given the domain's DNS name.
 */
using DomainTrail.Core.Config;

namespace DomainTrail.Core.Audit;

public interface IAuditPolicySource
{
    AuditPolicyRead Read(DcConfig dc, string domainDnsName);
}
