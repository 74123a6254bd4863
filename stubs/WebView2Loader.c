/* Stand-in for WebView2Loader.dll, the native loader of the WebView2 Runtime (a Windows-only
   renderer, not rebuilt here). It answers as a machine without the runtime does: HRESULT
   0x80070002, file not found, which Microsoft.Web.WebView2.Core turns into
   WebView2RuntimeNotFoundException. */
int CreateCoreWebView2EnvironmentWithOptions(const void *browserExecutableFolder, const void *userDataFolder,
    void *environmentOptions, void *environmentCreatedHandler)
{
    return (int)0x80070002;
}
