/*
 * Named LDAP result codes with explicit numeric values, listed alphabetically rather than by
 * value, so each member's assigned number, not its position, defines it.
 */
namespace TrackIt.Core.DirectoryImporter
{
	internal enum LdapError
	{
		AuthUnknown = 86,
		ClientLoop = 96,
		ConnectError = 91,
		ControlNotFound = 93,
		DecodingError = 84,
		EncodingError = 83,
		FilterError = 87,
		InvalidCredentials = 49,
		IsLeaf = 35,
		LocalError = 82,
		MoreResults = 95,
		NoMemory = 90,
		NoResultsReturned = 94,
		NotSupported = 92,
		ParameterError = 89,
		ReferralLimitExceeded = 97,
		SendTimeOut = 112,
		ServerDown = 81,
		TimeOut = 85,
		UserCancelled = 88
	}
}
