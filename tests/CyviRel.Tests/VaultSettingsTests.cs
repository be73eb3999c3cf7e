/*
 * Tests drive CoVaultSettingsManager the way the vault server does: each request is a JSON array
 * of strings (domain id, request kind, then an optional payload string) passed to
 * ExecuteExtensionMethod for a given user. Store writes raw values under the "CyviRel.Settings"
 * named values, which the manager and JsonTarget then read by key. ContextOf builds a request
 * context around the manager's private licence dictionary, so the schema generator sees the
 * licence reports the manager receives. xUnit builds a new test class instance for every test, so
 * each test starts with its own vault and manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using CyviRel.Common;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.Configuration.JsonEditor;
using CyviRel.VAF.Configuration.JsonMapping;
using CyviRel.VaultSettingsManager;
using CyviRel.VaultSettingsManager.JsonTargets;
using CyviRel.VaultSettingsManager.Resources;
using CyviRel.VaultSettingsManager.Schema.VaultSettings;
using CyviRelAPI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyviRel.Tests
{
	/// <summary>
	/// Part 002 through CoVaultSettingsManager as the vault server calls it, and the rules of the
	/// schema member attributes, the mapper proxy and the JSON targets.
	/// </summary>
	public class VaultSettingsTests
	{
		/// <summary>
		/// Passed as the method name of every request. The GetDomain test checks that the domain
		/// reports this same name as its write method.
		/// </summary>
		internal const string Method = "CyviRel.VaultSettings.BuiltInVaultExtensionMethod";
		const int User = 1;
		/// <summary>
		/// Never given a login account, unlike User, which the constructor gives one.
		/// </summary>
		const int UserWithoutAccount = 7;

		readonly Vault vault = new Vault();
		readonly CoVaultSettingsManager manager = new CoVaultSettingsManager();

		public VaultSettingsTests()
		{
			this.vault.UserOperations.SetLoginAccountOfUser( User, "admin" );
		}

		/// <summary>
		/// Each string becomes one array element. For example, Run(User, "VaultSettings",
		/// "SaveConfiguration", "{\"a\":1}") sends a three-element array whose payload is a JSON
		/// string, not a nested object.
		/// </summary>
		string Run( long userId, params string[] request )
		{
			return this.manager.ExecuteExtensionMethod( this.vault, userId, Method, new JArray( request ).ToString() );
		}

		static void Store( Vault vault, string key, string value )
		{
			var values = new NamedValues();
			values[ key ] = value;
			vault.NamedValueStorageOperations.SetNamedValues( MFNamedValueType.MFSettingsNamedValue, "CyviRel.Settings", values );
		}

		/// <summary>A request context as the manager makes one: sharing its licence states.</summary>
		internal static VaultSettingRequestContext ContextOf( CoVaultSettingsManager manager, Vault vault )
		{
			// The field is found by its name as a string. If it is renamed, field is null and
			// GetValue throws.
			var field = typeof( CoVaultSettingsManager ).GetField( "licensedFeatures", BindingFlags.Instance | BindingFlags.NonPublic );
			// LicenseAttributesFollowTheLastReportOfTheFeature depends on this context seeing
			// licence reports made after it was built, through this same dictionary.
			return new VaultSettingRequestContext( vault, User, (Dictionary<ProductFeature, bool>)field.GetValue( manager ) );
		}

		internal static string MemberNames( Type type, IConfigurationRequestContext context )
		{
			// Names are joined in generated order, so the expected strings in the tests also fix
			// the member order.
			return string.Join( ",", SchemaGenerator.Generate( type, context ).Members.Select( m => m.Name ) );
		}

		[Fact]
		public void EachRequestKindIsAnsweredForTheVaultSettingsDomain()
		{
			var domain = JObject.Parse( Run( User, "VaultSettings", "GetDomain" ) );
			Assert.Equal( "VaultSettings", (string)domain[ "id" ] );
			Assert.Equal( Method, (string)domain.SelectToken( "sources.configuration.source.write.method" ) );
			Assert.Equal( "GetClientConfiguration", (string)domain.SelectToken( "commands[0].id" ) );

			// With nothing saved, GetConfiguration answers "{}". After SaveConfiguration, it
			// returns the saved payload text unchanged.
			Assert.Equal( "{}", Run( User, "VaultSettings", "GetConfiguration" ) );
			Run( User, "VaultSettings", "SaveConfiguration", "{\"a\":1}" );
			Assert.Equal( "{\"a\":1}", Run( User, "VaultSettings", "GetConfiguration" ) );

			// An object payload or no payload validates to an empty list. An array, non-JSON text
			// or an empty string each yield exactly one entry of type Error.
			Assert.Equal( "[]", Run( User, "VaultSettings", "Validate", "{\"b\":2}" ) );
			Assert.Equal( "[]", Run( User, "VaultSettings", "Validate" ) );
			foreach( string bad in new[] { "[1]", "not json", "" } )
				Assert.Equal( "Error", (string)JArray.Parse( Run( User, "VaultSettings", "Validate", bad ) ).Single()[ "type" ] );

			// GetClientConfiguration reads the "client" key written directly to storage, not
			// anything saved through SaveConfiguration.
			Store( this.vault, "client", "{\"c\":3}" );
			Assert.Equal( "{\"c\":3}", Run( User, "VaultSettings", "GetClientConfiguration" ) );

			// An unknown domain id and an unknown request kind fail with different exception
			// types.
			Assert.Throws<DomainNodeNotFoundException>( () => Run( User, "Other", "GetConfiguration" ) );
			Assert.Throws<NotSupportedException>( () => Run( User, "VaultSettings", "Unknown" ) );
		}

		[Fact]
		public void InputThatIsNotAnArrayOfTwoStringsOrMoreIsRefused()
		{
			// The refused inputs are null, empty text, non-JSON, an object, arrays with fewer than
			// two elements, and an array whose second element is not a string. All of them give
			// the same message prefix.
			foreach( string input in new[] { null, "", "not json", "{}", "[]", "[\"VaultSettings\"]", "[\"VaultSettings\", {}]" } )
			{
				var e = Assert.Throws<InvalidOperationException>( () => this.manager.ExecuteExtensionMethod( this.vault, User, Method, input ) );
				Assert.StartsWith( "Expected at least 2 parameters", e.Message );
			}
		}

		[Fact]
		public void UserWithoutLoginAccountGetsNothingButTheDomain()
		{
			// Guards the equality checks below, which could otherwise pass because two empty
			// strings match.
			Assert.False( string.IsNullOrEmpty( TextResources.Error_LoginAccountMissing ) );
			// For a user without an account, Validate returns an empty string, not an error list,
			// even for the invalid payload "[1]".
			Assert.Equal( "", Run( UserWithoutAccount, "VaultSettings", "Validate", "[1]" ) );
			foreach( var request in new[] { new[] { "VaultSettings", "GetConfiguration" }, new[] { "VaultSettings", "SaveConfiguration", "{\"a\":1}" } } )
			{
				var e = Assert.Throws<InvalidOperationException>( () => Run( UserWithoutAccount, request ) );
				Assert.Equal( TextResources.Error_LoginAccountMissing, e.Message );
			}
			Assert.Equal( "VaultSettings", (string)JObject.Parse( Run( UserWithoutAccount, "VaultSettings", "GetDomain" ) )[ "id" ] );

			// User IDs of zero or less are not checked.
			Assert.Equal( "{}", Run( 0, "VaultSettings", "GetConfiguration" ) );
			// A save made as user -1 is read back by User, so configuration is stored per vault,
			// not per user.
			Run( -1, "VaultSettings", "SaveConfiguration", "{\"z\":0}" );
			Assert.Equal( "{\"z\":0}", Run( User, "VaultSettings", "GetConfiguration" ) );
		}

		[Fact]
		public void SettingsJsonAndClientSettingsComeFromTheVault()
		{
			// Nothing stored, or a client value of only whitespace, both come back as "{}".
			Assert.Equal( "{}", this.manager.GetSettingsJson( this.vault, User ) );
			Store( this.vault, "client", "  " );
			Assert.Equal( "{}", this.manager.GetClientSettings( this.vault, User ) );

			Store( this.vault, "configuration", "{\"a\":1}" );
			Store( this.vault, "client", "{\"c\":3}" );
			// GetSettingsJson answers for a negative id and for the user without an account, which
			// the request path refuses.
			foreach( long userId in new long[] { User, -102, UserWithoutAccount } )
				Assert.Equal( "{\"a\":1}", this.manager.GetSettingsJson( this.vault, userId ) );
			Assert.Equal( "{\"c\":3}", this.manager.GetClientSettings( this.vault, User ) );

			// The controller GetSettingsJson uses describes no domain.
			var controller = new VaultSettingsMFAdminController( this.vault, Method, allowSchemaGeneration: false );
			// With schema generation off, GetDomain throws instead of describing the domain.
			Assert.Throws<InvalidOperationException>( () => controller.ProcessRequest( ContextOf( this.manager, this.vault ), "VaultSettings", "GetDomain", null ) );
		}

		/// <summary>
		/// A is shown only while feature 5 is licensed, B only while it is not, and C always.
		/// </summary>
		[DataContract]
		class Licensed
		{
			[DataMember( Name = "licensed" )]
			[License( (ProductFeature)5 )]
			public string A { get; set; }

			[DataMember( Name = "unlicensed" )]
			[NoLicense( (ProductFeature)5 )]
			public string B { get; set; }

			[DataMember( Name = "always" )]
			public string C { get; set; }
		}

		[Fact]
		public void LicenseAttributesFollowTheLastReportOfTheFeature()
		{
			var context = ContextOf( this.manager, this.vault );
			// Before any report for feature 5, it counts as unlicensed.
			Assert.Equal( "always,unlicensed", MemberNames( typeof( Licensed ), context ) );
			this.manager.SetLicenseForProductFeature( 5, true );
			// A report for feature 6 leaves the members tied to feature 5 as they are.
			this.manager.SetLicenseForProductFeature( 6, false );
			Assert.Equal( "always,licensed", MemberNames( typeof( Licensed ), context ) );
			this.manager.SetLicenseForProductFeature( 5, false );
			this.manager.SetLicenseForProductFeature( 6, true );
			// A newly built context reflects the latest report, the same as the earlier one does.
			Assert.Equal( "always,unlicensed", MemberNames( typeof( Licensed ), ContextOf( this.manager, this.vault ) ) );
		}

		/// <summary>
		/// Upper-cases values on the way to the target and lower-cases them on the way back.
		/// </summary>
		public class UpperMapper : IJsonValueMapper, IJsonValueConverter
		{
			public bool CanMap( DataMemberInfo dm, JsonMappingAttribute mapAttr ) => true;

			public JsonValueMapping CreateMapping( DataMemberInfo dm, JsonMappingAttribute mapAttr, JsonValueMapping mapping )
			{
				mapping.Converter = this;
				return mapping;
			}

			public JToken ToTarget( JToken value ) => ( (string)value ).ToUpperInvariant();

			public JToken ToSource( JToken value ) => ( (string)value ).ToLowerInvariant();
		}

		/// <summary>Writes the name of the vault it was handed.</summary>
		public class VaultNameMapper : IVaultDependentJsonValueMapper, IJsonValueConverter
		{
			/// <summary>
			/// The test expects the target output to equal the test vault's name, so this is filled
			/// with the vault the JsonTarget was built with. ToTarget ignores the value it is
			/// given.
			/// </summary>
			public Vault Vault { get; set; }

			public bool CanMap( DataMemberInfo dm, JsonMappingAttribute mapAttr ) => true;

			public JsonValueMapping CreateMapping( DataMemberInfo dm, JsonMappingAttribute mapAttr, JsonValueMapping mapping )
			{
				mapping.Converter = this;
				return mapping;
			}

			public JToken ToTarget( JToken value ) => this.Vault.Name;

			public JToken ToSource( JToken value ) => value;
		}

		/// <summary>
		/// A mapper set on the type, used for Code members unless a member attribute for the same
		/// target replaces it.
		/// </summary>
		[JsonValueMapper( typeof( VaultNameMapper ) )]
		public class Code
		{
		}

		[DataContract]
		public class Source
		{
			// The member's attribute wins over its type's.
			[DataMember( Name = "code" )]
			[JsonMapping( "T", "$.Code" )]
			[JsonValueMapper( typeof( UpperMapper ) )]
			public Code Code { get; set; }

			// The member's attribute is for another target: its type's serves.
			[DataMember( Name = "vault" )]
			[JsonMapping( "T", "$.Vault" )]
			[JsonValueMapper( typeof( UpperMapper ), "Other" )]
			public Code Vault { get; set; }

			/// <summary>
			/// The mapper names target "T", which matches Target.Name, so it applies: "def" becomes
			/// "DEF".
			/// </summary>
			[DataMember( Name = "other" )]
			[JsonMapping( "T", "$.Other" )]
			[JsonValueMapper( typeof( UpperMapper ), "T" )]
			public string Other { get; set; }

			/// <summary>
			/// Has no mapping of its own. Its elements are mapped through the attributes on Item.
			/// </summary>
			[DataMember( Name = "items" )]
			public List<Item> Items { get; set; }
		}

		[DataContract]
		public class Item
		{
			/// <summary>
			/// An element with no guid produces no Id in its row. GenerateMissingArrayElementGuids
			/// fills guids that are missing, empty or not a string.
			/// </summary>
			[DataMember( Name = "guid" )]
			[JsonMapping( "T", "$.Rows[*].Id" )]
			[JsonValueMapper( typeof( ArrayElementGuidMapper ) )]
			public string Guid { get; set; }

			[DataMember( Name = "name" )]
			[JsonMapping( "T", "$.Rows[*].Name" )]
			public string Name { get; set; }
		}

		/// <summary>
		/// Name "T" selects the attributes addressed to "T". Key "test" is the named value the
		/// target loads.
		/// </summary>
		class Target : JsonTarget<Source>
		{
			public Target( Vault vault ) : base( vault ) { }

			public override string Name => "T";

			public override string Key => "test";
		}

		[Fact]
		public void JsonTargetMapsThroughTheMapperProxyAndFillsMissingElementGuids()
		{
			// A stored value that is only whitespace loads as "{}".
			Store( this.vault, "test", "  " );
			var target = new Target( this.vault );
			Assert.Equal( "{}", target.LoadJson() );
			Store( this.vault, "test", "{\"_Sections\":{\"s\":1}}" );
			// LoadJson still returns "{}" when the stored JSON holds only _Sections. Those
			// sections reappear in the populated result checked below.
			Assert.Equal( "{}", target.LoadJson() );
			target = new Target( this.vault );
			target.LoadJson();

			// The four items cover a present guid, a missing one, an empty one and a number.
			var source = JObject.Parse( "{ code: 'abc', vault: 'x', other: 'def', items: [ { guid: 'g1', name: 'n1' }, { name: 'n2' }, { guid: '' }, { guid: 5 } ] }" );
			var result = target.PopulateTargetValues( source );
			Assert.Equal( "ABC", (string)result[ "Code" ] );
			Assert.Equal( this.vault.Name, (string)result[ "Vault" ] );
			Assert.Equal( "DEF", (string)result[ "Other" ] );
			Assert.Equal( "g1", (string)result.SelectToken( "Rows[0].Id" ) );
			Assert.Equal( "n2", (string)result.SelectToken( "Rows[1].Name" ) );
			// A missing guid leaves out the Id property altogether, rather than writing a null.
			Assert.Null( result.SelectToken( "Rows[1].Id" ) );
			Assert.Equal( 1, (int)result.SelectToken( "_Sections.s" ) );

			Assert.True( target.GenerateMissingArrayElementGuids( source ) );
			var guids = source[ "items" ].Select( i => (string)i[ "guid" ] ).ToList();
			Assert.Equal( "g1", guids[ 0 ] );
			Assert.All( guids.Skip( 1 ), g => System.Guid.Parse( g ) );
			// "g1" plus three new guids, all different from one another.
			Assert.Equal( 4, guids.Distinct().Count() );
			// A second call finds nothing left to fill and returns false.
			Assert.False( target.GenerateMissingArrayElementGuids( source ) );
		}
	}

	/// <summary>
	/// Tests in this collection do not run in parallel with other tests, because they change a
	/// process-wide switch.
	/// </summary>
	[CollectionDefinition( "FlaggedFeatures.Server switches", DisableParallelization = true )]
	public class FlaggedFeaturesSwitches
	{
	}

	/// <summary>
	/// FeatureAttribute reads a process-wide switch, so this runs apart from the other tests.
	/// </summary>
	[Collection( "FlaggedFeatures.Server switches" )]
	public class VaultSettingsFeatureTests
	{
		/// <summary>
		/// A depends on the SettingsManager server switch. B names a feature that does not exist.
		/// </summary>
		[DataContract]
		class Featured
		{
			[DataMember( Name = "flagged" )]
			[Feature( nameof( FlaggedFeatures.Server.SettingsManager ) )]
			public string A { get; set; }

			[DataMember( Name = "unknown" )]
			[Feature( "NoSuchFeature" )]
			public string B { get; set; }
		}

		[Fact]
		public void FeatureAttributeFollowsTheServerSwitchAndHidesUnknownNames()
		{
			var context = VaultSettingsTests.ContextOf( new CoVaultSettingsManager(), new Vault() );
			// Saved and restored in finally, so other tests see the switch as it was even if an
			// assertion fails.
			bool saved = FlaggedFeatures.Server.SettingsManager;
			try
			{
				FlaggedFeatures.Server.SettingsManager = true;
				Assert.Equal( "flagged", VaultSettingsTests.MemberNames( typeof( Featured ), context ) );
				FlaggedFeatures.Server.SettingsManager = false;
				// With the switch off, neither member is generated: an unknown feature name is
				// hidden whatever the switch says.
				Assert.Equal( "", VaultSettingsTests.MemberNames( typeof( Featured ), context ) );
			}
			finally
			{
				FlaggedFeatures.Server.SettingsManager = saved;
			}
		}
	}
}
