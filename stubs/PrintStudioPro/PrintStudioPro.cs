/*
 * Stand-in for the main Print Studio Pro program, which is not part of this project: the installer
 * bundles and opens it, and the uninstaller removes it. It starts and ends.
 */
static class PrintStudioPro {
  static int Main() { return 0; }
}
