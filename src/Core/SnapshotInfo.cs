/*
 * Carries a snapshot either as a file path on a host, with an FTPS flag and credentials set
 * internally, or as an in-memory bitmap; each constructor leaves the other form's properties
 * unset.
 */
using System.Net;
using System.Windows.Media.Imaging;
using NodaTime;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
   public class SnapshotInfo
   {
      public SnapshotInfo(string path, Instant time, IPAddress host, bool usesFtps)
      {
         Path       = path;
         Time       = time;
         Host       = host;
         UsesFtps   = usesFtps;
      }

      public SnapshotInfo(BitmapSource snapshot, Instant time)
      {
         Snapshot = snapshot;
         Time       = time;
      }
      public string     Path      { get; }
      public Instant    Time      { get; }
      public IPAddress  Host      { get; }

      public string     SnapshotUser { get; internal set; }
      public string     SnapshotPassword { get; internal set; }
      /// <summary>
      /// A null host counts as local, as does any loopback address.
      /// </summary>
      public bool       IsLocal   => Host == null || IPAddress.IsLoopback(Host);

      public bool       UsesFtps { get; internal set; }

      public BitmapSource Snapshot { get; }
   }
}
