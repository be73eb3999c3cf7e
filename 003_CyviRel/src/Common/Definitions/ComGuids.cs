/*
 * Collects, as string constants, the GUIDs under which the program's COM type libraries,
 * interfaces, classes and related items are identified, so attributes and lookups can share one
 * spelling. Each value uses the hyphenated 32-hex-digit form without braces that GuidAttribute
 * accepts. Because the values are const, their text is copied into every assembly that reads them
 * at compile time, so changing one needs those assemblies rebuilt. Blank lines group the constants
 * by component, and the prefix and suffix of each name mark which kind of entry it is.
 */
namespace CyviRel.Common.Definitions
{
	/// <summary>
	/// Holds no state and no methods and is used only as ComGuids.NAME. Every value must stay
	/// distinct from the others, since two entries sharing a GUID would collide wherever both are
	/// registered.
	/// </summary>
	public class ComGuids
	{

		public const string UUID_STRING_MFIdentityNET = "60B58FD4-1102-53B7-917C-9ED11B829613"; 

		/// <summary>
		/// Must stay identical to the Guid attribute on IMFManagedReport in the dashboard interface
		/// file. That attribute repeats the value as a literal instead of referencing this
		/// constant, so editing only one side breaks the match.
		/// </summary>
		public const string UUID_STRING_IMFManagedReport = "9F50DDC5-5152-5142-8050-B4A3E21AE1EA"; 
		/// <summary>
		/// Equals the Guid attribute on IMFSSRSDataSource even though this name reads
		/// IMFSSRSParamDataSource. When tracing where it is used, search by the value rather than
		/// by the name.
		/// </summary>
		public const string UUID_STRING_IMFSSRSParamDataSource = "947543EC-93C0-5686-A8F3-530AC1DC06DD"; 
		public const string UUID_STRING_MFManagedReport_TypeLib = "D8E095D3-EF57-594D-A2F8-30866D260B04"; 
		public const string CLSID_STRING_MFReportViewer_SSRS = "C8DC46AB-011E-5AF3-B100-C485D146C451"; 

		/// <summary>
		/// Six entries share this block: the MFPDFConverter type library, the PDF and MSG converter
		/// entries, the class entry, and the permissions and options entries. A change to that
		/// component therefore touches only this group.
		/// </summary>
		public const string UUID_STRING_MFPDFConverter_TypeLib = "66377337-DE2F-58E8-B944-59FDCB087A29"; 
		public const string UUID_STRING_IMFPDFConverter = "6058427B-DFD6-5A3E-A671-073BB2365155"; 
		public const string UUID_STRING_IMFMSGConverter = "B6450C5A-671D-555D-B34D-ACDA0F8C6DC3"; 
		public const string CLSID_STRING_MFPDFConverter = "42E526AE-2685-5D7A-9EF7-E41EAF0DAFEC"; 
		public const string UUID_STRING_MFPDFConverter_PDFPermissions = "F657EC5B-C783-554D-98A0-AB88BD117A1F"; 
		public const string UUID_STRING_MFPDFConverter_PDFOptions = "89F4FBF7-2408-5763-B6D8-C53071235B39"; 

		public const string UUID_STRING_MFVaultSettingsManager_TypeLib = "224E1ED5-B74F-5BC4-B22A-957293C98D7F"; 
		public const string UUID_STRING_IMFVaultSettingsManager = "278D9F31-B230-5964-ABD5-5643BFCB4386"; 
		public const string CLSID_STRING_MFVaultSettingsManager = "4C4F2B79-89BF-57FA-A5C3-EDA1F9031095"; 

		public const string UUID_STRING_IMFReplicationTransport = "0C101347-47EC-5EA0-86ED-DA4AEE5BE33F"; 
		public const string CLSID_STRING_MFReplicationTransport = "5E76AA0D-D8E8-504F-8A63-C2B9A773E81D"; 

		public const string UUID_STRING_IMFSharedLocations = "C25E5D78-FE89-5012-BB21-7992AD54E2C8"; 
		public const string UUID_STRING_MFSharedLocations_TypeLib = "DC54B4DF-D8F4-5371-B5AE-EB8281074DB3"; 
		public const string CLSID_STRING_MFSharedLocations = "134C41C0-C5B4-5DCE-A98F-A74A343E3200"; 

		public const string UUID_STRING_MFAutoCADAddInMgd_TypeLib = "9B1B813B-F6D0-5EDE-BE67-57F7CF0F242A"; 

		public const string UUID_STRING_MFExchangeEmailArchive_TypeLib = "0A064BA5-D28D-5707-B952-7ECEEF45E4EB"; 

		/// <summary>
		/// The authentication block mixes client and server entries, the plugin bridge and string
		/// helpers. Its string dictionary and string list values differ from the synchronization
		/// ones further down, so the two sets are not interchangeable.
		/// </summary>
		public const string UUID_STRING_IMFClientAuthentication = "F3DF945D-B5EC-53EF-99EE-90911E4AD7F8"; 
		public const string UUID_STRING_IMFServerAuthentication = "FEE1AEB1-2279-501A-95CF-85F5F1496A71"; 
		public const string UUID_STRING_IMFAuthenticationPluginBridge = "7C195883-5F38-5790-96EE-6F6364472261"; 
		public const string CLSID_STRING_MFAuthenticationPluginBridge = "BEAA44C0-5137-5D71-8BC2-40C808B3C8CF"; 
		public const string UUID_STRING_MFAuthenticationProvidersCore_TypeLib = "3B4958D1-B7FF-552E-9E2E-B171FD80BE14"; 
		public const string UUID_STRING_IMFStringDictionary = "3CEECB04-8196-5FC6-955C-3730E00F0B79"; 
		public const string CLSID_STRING_MFStringDictionary = "10EACB4F-B98C-564F-9E91-E36FB5EE691E"; 
		public const string UUID_STRING_IMFStringList = "E47128BF-2DA6-567F-9719-A65D23AE88DE"; 
		public const string CLSID_STRING_MFStringList = "6A00FAC6-4005-5CB3-879C-28890D891EA8"; 

		public const string UUID_STRING_MFAuthenticationProviders_TypeLib = "BE6A6F65-DD7D-5561-B9F4-BB583335D0B4"; 
		public const string UUID_STRING_MFAuthenticationProvidersOAuth_TypeLib = "4B571EE9-1752-59F6-9037-3C01DD920A39"; 
		public const string UUID_STRING_MFAuthenticationPluginBridge_TypeLib = "7C1F87AD-5AE9-5D05-B770-6CA8EBFE1CAD"; 
		public const string UUID_STRING_MFAuthenticationProvidersLDAP_TypeLib = "C7E25BEC-6C35-5204-9635-A7A4D8FBEA49"; 
		public const string UUID_STRING_IMFSamlLoginHelper = "F6AA1A20-8E20-5C21-896A-1AF6EC8F358D"; 
		public const string CLSID_STRING_MFSamlLoginHelper = "85209849-F0FA-5E52-B746-E8EF9859616E"; 
		public const string UUID_STRING_MFSamlLoginHelper_TypeLib = "1DC2500E-F636-51B9-A129-341A5E5AA4E5"; 

		public const string UUID_STRING_MFReplicationTransport_TypeLib = "8FEC235C-0B32-5D41-95D2-40242D4DC90A"; 

		/// <summary>
		/// The synchronization block pairs each provider type library with bridge, string-list and
		/// string-dictionary entries. These follow the same TypeLib, UUID_ and CLSID_ naming
		/// pattern as the authentication block.
		/// </summary>
		public const string UUID_STRING_MFSynchronizationProviders_TypeLib = "808499AE-E1D6-5E54-99D1-BB2275B40EF4"; 
		public const string UUID_STRING_MFSynchronizationPluginBridge_TypeLib = "4E2EA6E4-2D70-5F63-A5B8-680459E33F26"; 
		public const string CLSID_STRING_MFSynchronizationPluginBridge = "636B734E-AD0D-50DB-A693-2D2F4A76ECBF"; 
		public const string UUID_STRING_IMFSynchronizationPluginBridge = "55AE4F35-B158-5BC1-B024-C63AD1565507"; 

		public const string UUID_STRING_MFSynchronizationProvidersAzureAD_TypeLib = "D1BD184D-196D-5579-ACEA-9EB3430AF692"; 

		public const string UUID_STRING_MFSynchronizationProvidersLDAP_TypeLib = "32920C39-9579-51D9-BB08-5CF348234B0C"; 

		public const string UUID_STRING_IMFSynchronization = "E9D942D7-9D97-529F-8F55-E87F61DF806F"; 
		public const string UUID_STRING_IMFSynchronizationStringList = "C2087B92-0DD6-5FDA-B4BC-D2AEC74B03DA"; 
		public const string CLSID_STRING_MFSynchronizationStringList = "93F6C666-D9F6-5653-9293-CBF3C802E159"; 
		public const string UUID_STRING_IMFSynchronizationStringDictionary = "AD130173-AB09-5E9F-825A-AD713F81B6B7"; 
		public const string CLSID_STRING_MFSynchronizationStringDictionary = "4BD2A3A4-4E32-5ACD-BEE5-09EFCB1D8C57"; 
		public const string UUID_STRING_MFSynchronization_ExternalGroupImportMode = "70189A35-D882-589C-AD03-FADEA86347F9"; 

		public const string UUID_STRING_MFClientLib_TypeLib = "4F401040-708F-55F5-A648-224E9E7C869E"; 

		/// <summary>
		/// This group uses the IID_ prefix alongside UUID_ and CLSID_. The prefixes only name the
		/// entry kind, and the value format is the same for all three.
		/// </summary>
		public const string UUID_STRING_FileExtractor_MFFileInformationExtractor_TypeLib = "41ADEC6A-25A5-5F2C-829A-71037760143E"; 
		public const string UUID_STRING_FileExtractor_FieldType = "E9334272-E3FB-5DD2-A303-58CA00D974E7"; 
		public const string UUID_STRING_FileExtractor_EmailImportance = "09ADC7A6-8144-57B8-8499-82098BB0B8A0"; 
		public const string UUID_STRING_FileExtractor_EmailSensitivity = "73CC1C16-8401-5915-A667-8BEA93C6EE87"; 
		public const string UUID_STRING_FileExtractor_FileType = "73E9C302-1CFC-54B5-A0E3-97AC849B536C"; 
		public const string CLSID_STRING_FileExtractor_FileInformation = "A6034D7F-D94F-5C25-BCA2-7DB35609CFB7"; 
		public const string IID_STRING_FileExtractor_IMFFileInformation = "434EB8A8-AA56-5A6A-8979-437038DEFAEA"; 
		public const string CLSID_STRING_FileExtractor_FileInformationExtractor = "CC280CA6-DBFF-5D3F-98A2-0D41AF56EAE8"; 
		public const string IID_STRING_FileExtractor_IMFFileInformationExtractor = "FB550EA9-C118-51D6-861F-C90EED4547D4"; 

		public const string UUID_STRING_FileMetadataSync_TypeLib = "18D0925B-84C2-556E-A466-6F1259F9A0F7"; 
		public const string IID_STRING_FileMetadataSync_IFileMetadataUpdater = "25B22F76-67CE-5674-BC47-F285CFFCA39B"; 
		public const string CLSID_STRING_FileMetadataSync_FileMetadataUpdater = "D37BAD27-B57B-52CC-B726-5C5389E2FFEA"; 

		/// <summary>
		/// Follows the same three-entry pattern as the FileMetadataSync group: a TypeLib entry, an
		/// IID_ entry and a CLSID_ entry.
		/// </summary>
		public const string UUID_STRING_MFAnalytics_TypeLib = "50100050-6AD9-5BEA-AA4F-1716D25C826C"; 
		public const string IID_STRING_MFAnalytics_IAnalytics = "071FB85C-C4F6-5931-8E15-B1EDF73EA343"; 
		public const string CLSID_STRING_MFAnalytics_Analytics = "EE629F3F-2E67-555F-A033-6772AA7E41D0"; 

	}
}
