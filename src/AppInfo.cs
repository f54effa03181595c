/*
 * Holds the constants for the launcher's version and executable file name.
 */
using System;

namespace ObvoRia {
  public static class AppInfo {
    public const string Version = "1.5.0";
    public const string ExeName = "JalneTix.exe";
  }
}
