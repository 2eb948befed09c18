using System;
using amazon;
using iGUI;
using amazon.lib;
using amazon.lib.WebStorage;
using ralveto;
using ClientS3Mobile = amazon.lib.WebStorage.ClientS3Sharp;

/// <summary>
/// Routes the library factories to the uploader-based wrappers; Configure must run before any
/// request or socket is created. Without the service (RunDorviLin off) the libraries' own
/// requests are used.
/// </summary>
public class WebWrap
{
static public void Configure()
{
	ralveto.WebRequestSimpleFactory.External=()=>
	{
		return DorviLin.ViewerMaster.Instance == null ? null : new WebRequestSimpleWrapUploader(DorviLin.ViewerMaster.Instance);
	};
	amazon.lib.WebRequestWrapFactory.External=(url)=>
	{
		if (url.StartsWith("file://",StringComparison.InvariantCultureIgnoreCase)) {
			return new WebRequestWrapFile();
		}
		return DorviLin.ViewerMaster.Instance == null ? null : new WebRequestWrapUploader(DorviLin.ViewerMaster.Instance);
	};
	amazon.lib.WebSocketWrap.WebSocketWrapFactory.External=(url)=>
	{
		return new WebSocketWrapUploader(DorviLin.ViewerMaster.Instance,url);
	};
	amazon.lib.WebStorage.ClientFactory.External=(config, credentialsProvider, localStoragePath)=>
	{
		// An empty storage path uses the credentials provider; otherwise the client is built with
		// the local storage path in place of credentials.
		return string.IsNullOrEmpty(localStoragePath) ? new ClientS3Mobile(config, credentialsProvider) : new ClientS3Mobile(config, localStoragePath);
	};
}
static public void Terminate()
{
}
}
