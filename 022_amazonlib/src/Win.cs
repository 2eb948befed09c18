/*
 * Registers the S3Sharp hooks, a ClientS3Sharp factory (local when a storage path is given) and
 * the Windows hardware query.
 */
namespace amazon.lib {
using WebStorage;

public static class Win {
	public static void Configure() {
		S3Sharp.AWSSDKUtils.Register();
		ClientFactory.External = (config, credentialsProvider, localStoragePath) =>
			!string.IsNullOrEmpty(localStoragePath)
			? new ClientS3Sharp(config, localStoragePath)
			: new ClientS3Sharp(config, credentialsProvider);

		ralveto.Utils.GetHardwareInfo = v2.HardwareInfoWin32.GetHardwareInfo;
	}
}
}
