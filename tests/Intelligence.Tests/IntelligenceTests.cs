/*
 * Runs the intelligence host end to end through TestVault: text commands sent with
 * vault.Server.Execute reach the sample providers, and the tests compare their string replies
 * exactly. Structure seeds the vault store with a text property, a lookup property and an object
 * type whose value list holds the objects the providers map words onto. Licensed runs Structure,
 * then an optional callback, while building a vault with the metadata-layer licence, which the
 * suggestion path needs. Ext wraps the extension-method command that several tests use. One test
 * drives IntelligenceServiceProcessedDeclaration directly on a bare store rather than through a
 * running vault.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CyviRel.Common.Types;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Terminologies;
using CyviRel.ExternalConnectorHost.IntelligenceServiceHosting;
using CyviRelAPI;
using Newtonsoft.Json.Linq;
using SampleApplication;
using ServerStandIn;
using Xunit;
using Features = CyviRel.Common.FlaggedFeatures.Server;

/// <summary>
/// Each test builds and disposes its own vault, so the only state shared between tests is the
/// static feature flag that CapabilitiesAnswerFromTheHost sets and then restores.
/// </summary>
public class IntelligenceTests
{
    // Acme 1, Globex 3 (GBX is its synonym), Initech 1 of the Customer words; invoice 2 of the Keyword words.
    const string Text = "Invoice for Acme and GBX. Globex pays the invoice; client Initech, globex.";

    /// <summary>
    /// The structure the sample providers map onto: Keywords (text, documents only) and Customer,
    /// the default property of the Customer object type, whose objects are two named Acme and Globex.
    /// </summary>
    static void Structure(TestVault vault)
    {
        // Entries go straight into the store's dictionaries, keyed by the same ID that each entry
        // carries.
        var store = vault.Server.Store;
        store.PropertyDefs[1001] = new PropertyDef { ID = 1001, Name = "Keywords", Datatype = DataType.Text };
        // ValueList 101 ties this lookup to the object type added next, whose DefaultPropertyDef
        // points back at 1100.
        store.PropertyDefs[1100] = new PropertyDef { ID = 1100, Name = "Customer", Datatype = DataType.Lookup, ValueList = 101, AllowForAllObjectTypes = true };
        store.ObjectTypes[101] = new ObjectTypeBasic { ID = 101, Name = "Customer", DefaultPropertyDef = 1100 };
        // Items 1 and 2 share a name, so a word matching that name maps to two objects; the
        // suggest test shows that such a match is dropped rather than settled on one object.
        store.ValueListItems[101] = new List<Lookup> { Item(1, "Acme"), Item(2, "Acme"), Item(3, "Globex") };
    }

    /// <summary>
    /// Builds a reference to an object of type 101 with the given ID and display name.
    /// </summary>
    static Lookup Item(int id, string name)
    {
        var item = new Lookup { Name = name };
        item.ObjID.Type = 101;
        item.ObjID.ID = id;
        return item;
    }

    /// <summary>
    /// The optional callback runs after Structure inside the same setup delegate, so it can also
    /// rely on the seeded store.
    /// </summary>
    static TestVault Licensed(Action<TestVault> beforeStart = null) => new TestVault(v => { Structure(v); beforeStart?.Invoke(v); }, metadataLayerLicensed: true);

    /// <summary>
    /// Sends an extension-method call to a provider instance, "words" by default, and returns the
    /// whole reply as one string.
    /// </summary>
    static string Ext(TestVault vault, string method, string instance = "words") => vault.Server.Execute("ext intelligence Intelligence " + instance + " " + method);

    [Fact]
    public void SuggestionsForFilesAreMappedMergedAndSorted()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, Text);
        // A later call asking for more of a file's text than an earlier one gets all it asks for.
        var source = new FileContentSourceOnDisk(new CyviRel.ExternalConnectorHost.ServerAccess(new ServerVaultDataAccess(new ServerVaultStore(), null), null, null), file);
        // A limit of 7 returns only the first seven characters.
        Assert.Equal("Invoice", source.GetAsText(7));
        Assert.Equal(Text, source.GetAsText());
        using (var vault = new TestVault())
        {
            // Without metadataLayerLicensed no intelligence host is started, so suggest answers
            // with a fixed message instead of results.
            Assert.Equal("no intelligence host runs (it needs the metadata-layer licence)", vault.Server.Execute("suggest " + file));
        }
        // A provider whose declaration fails is reported and left out (under the providers' write lock).
        using (var vault = Licensed(v =>
        {
            // The callback edits the application's JSON definition in the vault folder and adds a
            // third instance, named broken, to the first service.
            string definition = Path.Combine(v.Folder, "apps", "intelligence", "application.json");
            var application = JObject.Parse(File.ReadAllText(definition));
            // The added suggestion has Term, Mode and PropertyDefId but no AdvancedSettings, and
            // the event asserted below shows that its declaration is rejected for that reason.
            application["Services"][0]["Instances"]["broken"] = JObject.Parse("{ 'Enabled': true, 'Suggestions': [ { 'Term': 'Customer', 'Mode': 'PropertyValue', 'PropertyDefId': 1100 } ] }");
            File.WriteAllText(definition, application.ToString());
        }))
        {
            Assert.Contains(vault.Events, e => e.Contains("broken: System.ApplicationException: Missing 'suggestion.AdvancedSettings'."));
            // Globex from both providers keeps the better quality; the two Acme objects disagree and
            // are dropped; Initech is no object yet.
            Assert.Equal("Keywords = invoice 1.00\nCustomer = Globex [101-3] 0.60\nCustomer = Initech [new] 0.20", vault.Server.Execute("suggest " + file));
            // With --type 5 the Keywords line disappears, while the Customer lines stay unchanged.
            Assert.Equal("Customer = Globex [101-3] 0.60\nCustomer = Initech [new] 0.20", vault.Server.Execute("suggest " + file + " --type 5"));
            // Limiting the run to the services named Names and Other halves both qualities, 0.60
            // to 0.30 and 0.20 to 0.10, and drops the Keywords line.
            Assert.Equal("Customer = Globex [101-3] 0.30\nCustomer = Initech [new] 0.10", vault.Server.Execute("suggest " + file + " --services Names,Other"));
            // Service names are compared case-sensitively, so the lowercase "names" selects no
            // provider.
            Assert.Equal("no suggestions", vault.Server.Execute("suggest " + file + " --services names"));
        }
        File.Delete(file);
    }

    [Fact]
    public void DeclarationsSkipIncompleteSuggestionsAndKeepTheDefaultsWhenOneFails()
    {
        // A bare store and data access are enough to process a declaration; no vault is started.
        var store = new ServerVaultStore();
        store.PropertyDefs[1100] = new PropertyDef { ID = 1100, Datatype = DataType.Lookup, ValueList = 101 };
        store.ObjectTypes[101] = new ObjectTypeBasic { ID = 101, DefaultPropertyDef = 1100 };
        // The two item names differ only by letter case.
        store.ValueListItems[101] = new List<Lookup> { Item(1, "Acme"), Item(2, "acme") };
        var access = new ServerVaultDataAccess(store, null);
        var declaration = new IntelligenceServiceDeclaration { TimeoutInSeconds = 7, MaxNumberOfSuggestionsPerTerm = 3 };
        // The list mixes a null entry, entries that each lack one required part (a type id for
        // Object mode, a property id for PropertyValue mode, a non-empty term) and two complete
        // Customer entries.
        declaration.Suggestions.AddRange(new[]
        {
            null,
            new MetadataSuggestionDeclaration { Mode = TermMode.Object, Term = "NoType", AdvancedSettings = new AdvancedSettings() },
            new MetadataSuggestionDeclaration { Mode = TermMode.PropertyValue, Term = "NoProperty", AdvancedSettings = new AdvancedSettings() },
            new MetadataSuggestionDeclaration { Mode = TermMode.PropertyValue, PropertyDefId = 1100, Term = "", AdvancedSettings = new AdvancedSettings() },
            new MetadataSuggestionDeclaration { Mode = TermMode.PropertyValue, PropertyDefId = 1100, Term = "Customer", AdvancedSettings = new AdvancedSettings() },
            new MetadataSuggestionDeclaration { Mode = TermMode.Object, TypeId = 101, Term = "Customer", AdvancedSettings = new AdvancedSettings() },
        });
        var processed = new IntelligenceServiceProcessedDeclaration();
        processed.Populate(access, declaration, null);
        // Only the two complete entries survive, both under the single term key Customer.
        Assert.Equal(new[] { "Customer" }, processed.TypeTermMap.Keys);
        // Value terms are keyed in upper case, so both items land under ACME in store order, 1
        // then 2, in the property-mapped entry and in the type-mapped entry alike.
        Assert.All(processed.TypeTermMap["Customer"], d => Assert.Equal(new[] { 1, 2 }, d.ValueTermMappings["ACME"].ConvertAll(i => i.ObjID.ID)));
        Assert.Equal(2, processed.TypeTermMap["Customer"].Count);
        // The declaration's limit of 3 and timeout of 7 are copied into the processed form as
        // uint.
        Assert.Equal(new uint[] { 3, 7 }, new[] { processed.MaxNumberOfSuggestionsPerTerm, processed.TimeoutSeconds });

        // An entry without AdvancedSettings makes Populate throw, unlike the incomplete entries
        // above, which are only skipped.
        declaration.Suggestions.Add(new MetadataSuggestionDeclaration { Mode = TermMode.PropertyValue, PropertyDefId = 1100, Term = "Keyword" });
        var failed = new IntelligenceServiceProcessedDeclaration();
        Assert.Throws<ApplicationException>(() => failed.Populate(access, declaration, null));
        // Entries processed before the failing one stay in the map, but the limit and timeout keep
        // their defaults of 10 and 0, so those settings are not taken from a declaration that
        // fails.
        Assert.Equal(2, failed.TypeTermMap["Customer"].Count);
        Assert.Equal(new uint[] { 10, 0 }, new[] { failed.MaxNumberOfSuggestionsPerTerm, failed.TimeoutSeconds });
    }

    [Fact]
    public void ApplicationsGetTheTermsOfAProvidersThesaurus()
    {
        using (var vault = Licensed())
        {
            // Arguments follow the method name, separated by spaces; the optional second argument
            // is a comma-separated set of relation kinds, and each reply joins the terms with
            // commas.
            Assert.Equal("Customer, Keyword, Globex", Ext(vault, "terms"));
            Assert.Equal("Acme, Globex, Initech, Address, Client", Ext(vault, "terms Customer instance,attribute,synonym"));
            Assert.Equal("Keyword, Finance", Ext(vault, "terms invoice super,type"));
        }
    }

    [Fact]
    public void ApplicationsGetAtomicProvidersByName()
    {
        using (var vault = Licensed())
        {
            // Provider lookup by name is exact: "Names" finds the provider and "names" finds none.
            Assert.Equal("Names: Customer", Ext(vault, "atomic Names"));
            Assert.Equal("none", Ext(vault, "atomic names"));
        }
    }

    [Fact]
    public void ProvidersAreInvalidatedAndRecreatedAndStopClearsTheProviderDomains()
    {
        using (var vault = Licensed())
        {
            var host = vault.Host.IntelligenceServiceHost;
            // The host hands out the current provider instance, which is kept so that its Disposed
            // state can be checked after invalidation.
            var words = (IntelligenceProvider)host.GetAtomicIntelligenceProvider("Words");
            // Invalidating with true disposes the old provider, and the next lookup returns a
            // fresh, live one.
            Assert.Equal("invalidated", Ext(vault, "invalidate true"));
            var recreated = (IntelligenceProvider)host.GetAtomicIntelligenceProvider("Words");
            Assert.True(words.Disposed);
            Assert.False(recreated.Disposed);

            // Invalidating with false disposes the provider without creating another one, so the
            // lookup returns null until reinit builds the providers again.
            Ext(vault, "invalidate false");
            Assert.True(recreated.Disposed);
            Assert.Null(host.GetAtomicIntelligenceProvider("Words"));
            vault.Server.Execute("reinit");
            Assert.False(((IntelligenceProvider)host.GetAtomicIntelligenceProvider("Words")).Disposed);

            var domains = vault.Server.Vault.NamedValueStorageOperations;
            // Provider-domain state is stored as configuration named values; a second set under
            // another name serves as the control.
            domains.SetNamedValues(MFNamedValueType.MFConfigurationValue, "CyviRel.Configuration.ProviderDomains", new NamedValues { ["words"] = "{}" });
            domains.SetNamedValues(MFNamedValueType.MFConfigurationValue, "Other", new NamedValues { ["words"] = "{}" });
            // Stopping the server empties only the ProviderDomains named values, and the set under
            // Other keeps its single entry.
            vault.Server.Stop();
            Assert.Empty(domains.GetNamedValues(MFNamedValueType.MFConfigurationValue, "CyviRel.Configuration.ProviderDomains"));
            Assert.Single(domains.GetNamedValues(MFNamedValueType.MFConfigurationValue, "Other"));
        }
    }

    [Fact]
    public void CapabilitiesAnswerFromTheHost()
    {
        // A plain, unlicensed vault still answers capabilities from the host.
        using (var vault = new TestVault())
        {
            Assert.Equal("typed value suggestions False, repository connector capabilities True", Ext(vault, "capabilities"));
            // The feature flag is a static shared across tests, so the finally block restores it
            // even when the assert fails.
            Features.TypedMetadataSuggestions = true;
            try
            {
                Assert.Equal("typed value suggestions True, repository connector capabilities True", Ext(vault, "capabilities"));
            }
            finally
            {
                Features.TypedMetadataSuggestions = false;
            }
        }
    }
}
