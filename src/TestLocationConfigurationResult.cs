/*
 * Outcomes of testing a directory location's configuration: one success value and eight failure
 * kinds.
 */
namespace TrackIt.Core.DirectoryImporter
{
	public enum TestLocationConfigurationResult
	{
		ResultSuccess,
		ResultFailure,
		ResultServerConnectionFailed,
		ResultAuthenticationFailed,
		ResultAnonymousAuthenticationFailed,
		ResultBadUserObjectClass,
		ResultBadDomainName,
		ResultInvalidUsernameFormat,
		ResultBadServerPath
	}
}
