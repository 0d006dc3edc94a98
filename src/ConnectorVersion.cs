/*
 * Fixed connector version values: display string, technical version and build number.
 */
using System.Web.Script.Serialization;

using System.Windows.Forms;

internal static class ConnectorVersion {
  internal const string Display = "1.8.87-N.D-H.S-V.22";
  internal const string Technical = "1.8.87.22";
  internal const int Build = 22;
}
