/*
 * Stand-in for the WebView2 runtime's offline installer that Setup bundles. Run with
 * "/silent /install", it registers the runtime for the current user where Windows keeps its
 * version, the value "pv" of the runtime's EdgeUpdate client key, and exits 0.
 */
using System;
using Microsoft.Win32;

static class WebViewOffline {
  static int Main(string[] args) {
    if (Array.IndexOf(args, "/install") < 0) return 1;
    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
      key.SetValue("pv", typeof(WebViewOffline).Assembly.GetName().Version.ToString());
    return 0;
  }
}
