/*
 * Derives the central server address and the local data folder from the release identity.
 */
using System.Net.Http;
using System.Text.Json;
using Jallavan.Pos.Desktop.Runtime;
namespace Jallavan.Pos.Desktop;
public static class PosOperationalPaths
{
 public static string AuthorityHost(PosReleaseIdentity release)=>PosChannelGuards.CentralHost(release);
 public static Uri CentralUri(PosReleaseIdentity release)=>new("https://"+AuthorityHost(release)+"/");
 /// <summary>
 /// The folder sits under local app data, separated by the current release's Namespace.
 /// </summary>
 public static string LocalRoot=>System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"JALLAVAN","POS",PosReleaseIdentity.Current.Namespace);
}
