/*
 * Lists the three access modes: local only, online, and offline.
 */
using System.Web.Script.Serialization;

namespace ObvoRia {
  public enum AccessMode { LocalOnly, Online, Offline }
}
