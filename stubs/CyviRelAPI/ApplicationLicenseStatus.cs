// Stand-in for the vault server's COM API: the licence states a vault application reports for
// itself. Only the states the project compares with, and one refusal.
namespace CyviRelAPI
{
	/// <summary>The licence state of a vault application.</summary>
	public enum MFApplicationLicenseStatus
	{
		MFApplicationLicenseStatusOK = 0,
		MFApplicationLicenseStatusValid = 1,
		MFApplicationLicenseStatusInvalid = 2
	}
}
