/*
 * Tests small host-side rules that need no running vault: EffectiveUser equality, ErrorTrap
 * keeping the first error, TermHelper.GetTerms expanding a term through a thesaurus, the mapping
 * from ErrorLevel to event-log type, and how indexer ids are built. GetTerms is driven by a local
 * thesaurus stub that labels each term with the relation and the base term that produced it, so
 * the joined names show both which relations were queried and in what order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CyviRel.Common.Types;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Terminologies;
using CyviRel.ExternalConnectorHost;
using CyviRel.ExternalConnectorHost.ApplicationServiceHosts;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting;
using CyviRel.ExternalConnectorHost.TerminologyProviderHosting;
using Xunit;

public class HostRulesTests
{
    [Fact]
    public void EffectiveUsersKeyByTypeAndIdNotReason()
    {
        // The lookup finds a user stored under another AuthenticationReason, which shows that the
        // reason is left out of equality and hashing; changing the id or the user type misses the
        // key.
        var sessions = new Dictionary<EffectiveUser, string>
        {
            [new EffectiveUser(ExtensionAuthenticationSpecialUserType.Owner, 5, AuthenticationReason.Owner)] = "owner 5"
        };
        Assert.Equal("owner 5", sessions[new EffectiveUser(ExtensionAuthenticationSpecialUserType.Owner, 5, AuthenticationReason.Configured)]);
        Assert.False(sessions.ContainsKey(new EffectiveUser(ExtensionAuthenticationSpecialUserType.Owner, 6, AuthenticationReason.Owner)));
        Assert.False(sessions.ContainsKey(new EffectiveUser(ExtensionAuthenticationSpecialUserType.Vault, 5, AuthenticationReason.Owner)));
        // Equals(null) must answer false rather than throw.
        Assert.False(sessions.Keys.Single().Equals(null));
    }

    [Fact]
    public void ErrorTrapKeepsTheFirstError()
    {
        var trap = new ErrorTrap();
        var first = new InvalidOperationException();
        // The second TrapError call must not replace the first error.
        trap.TrapError(first);
        trap.TrapError(new TimeoutException());
        Assert.True(trap.HasError);
        Assert.Same(first, trap.Error);
    }

    class Thesaurus : IThesaurus
    {
        /// <summary>
        /// Each query returns one term named relation:term. For example, GetSubTerms("car") gives
        /// "sub:car" and RootTerms gives "root:".
        /// </summary>
        static IEnumerable<Term> Of(string relation, string term) => new[] { new Term { Name = relation + ":" + term } };
        public IEnumerable<Term> RootTerms => Of("root", "");
        public IEnumerable<Term> GetSubTerms(string term) => Of("sub", term);
        public IEnumerable<Term> GetSuperTerms(string term) => Of("super", term);
        public IEnumerable<Term> GetInstanceTerms(string term) => Of("instance", term);
        public IEnumerable<Term> GetTypeTerms(string term) => Of("type", term);
        public IEnumerable<Term> GetAttributeTerms(string term) => Of("attribute", term);
        public IEnumerable<Term> GetSynonymTerms(string term) => Of("synonym", term);
    }

    static string Terms(string baseTerm, TermRelationFlags flags) =>
        string.Join(",", TermHelper.GetTerms(baseTerm, flags, new Thesaurus()).Select(t => t.Name));

    [Fact]
    public void GetTermsGivesNothingForNullTermOrFlagsAndRootsForEmptyTerm()
    {
        // A null base term gives nothing even with flags set, and null flags give nothing for a
        // real term. An empty term gives the root terms whatever the flags are.
        var all = new TermRelationFlags { HasSubTerms = true, HasSynonymTerms = true };
        Assert.Equal("", Terms(null, all));
        Assert.Equal("", Terms("car", null));
        Assert.Equal("root:", Terms("", all));
        Assert.Equal("root:", Terms("", null));
    }

    [Fact]
    public void GetTermsAppendsRelationsInFixedOrder()
    {
        // The flags are set in reverse order here, yet the result follows sub, super, instance,
        // type, attribute, synonym, so the order comes from GetTerms and not from the flags; unset
        // relations are left out.
        var flags = new TermRelationFlags { HasSynonymTerms = true, HasAttributeTerms = true, HasTypeTerms = true, HasInstanceTerms = true, HasSuperTerms = true, HasSubTerms = true };
        Assert.Equal("sub:car,super:car,instance:car,type:car,attribute:car,synonym:car", Terms("car", flags));
        Assert.Equal("super:car,synonym:car", Terms("car", new TermRelationFlags { HasSynonymTerms = true, HasSuperTerms = true }));
    }

    [Theory]
    [InlineData(ErrorLevel.Information, EventLogEntryType.Information)]
    [InlineData(ErrorLevel.Warning, EventLogEntryType.Warning)]
    [InlineData(ErrorLevel.Critical, EventLogEntryType.Error)]
    [InlineData((ErrorLevel)99, EventLogEntryType.Error)]
    public void ErrorLevelsMapToEventLogTypes(ErrorLevel level, EventLogEntryType expected)
    {
        Assert.Equal(expected, ProviderErrorReporting.ErrorLevelToEventLogType(level));
    }

    [Fact]
    public void IndexerIdJoinsApplicationGuidAndPluginId()
    {
        var app = new Guid("0123456789abcdef0123456789abcdef");
        // The id is the GUID as 32 hex digits without hyphens, then a hyphen, then the plugin id;
        // a different application GUID with the same plugin id gives a different id.
        Assert.Equal("0123456789abcdef0123456789abcdef-main", ObjectIndexerServiceHost.GetCyviRelIndexerId(app, "main"));
        Assert.NotEqual(ObjectIndexerServiceHost.GetCyviRelIndexerId(Guid.NewGuid(), "main"), ObjectIndexerServiceHost.GetCyviRelIndexerId(app, "main"));
    }
}
