/*************************************************************************
 *
 * FILE NAME..: StreamCopyTests.cs
 * 
 */
using System;
using System.IO;
using System.Linq;
using Xceed.Utils.Streams;
using Xunit;

namespace Streams.Tests
{
  /// <summary>
  /// Checks StreamCopy.Copy. A count of -1 copies to the end of the source, and a positive count
  /// copies exactly that many bytes and reports them through the progress callback. Bad counts, a
  /// null source and a source that ends early are rejected.
  /// </summary>
  public class StreamCopyTests
  {
    private static readonly byte[] Data = Enumerable.Range( 0, 20000 ).Select( i => (byte)i ).ToArray();

    [Fact]
    public void CopiesToEndOfStreamOrAFixedCount()
    {
      MemoryStream dest = new MemoryStream();
      Assert.Equal( 20000, StreamCopy.Copy( new MemoryStream( Data ), dest, -1 ) );
      Assert.Equal( Data, dest.ToArray() );

      MemoryStream source = new MemoryStream( Data );
      long progress = 0;
      dest = new MemoryStream();
      Assert.Equal( 10000, StreamCopy.Copy( source, dest, 10000, 4096, delegate( long bytesWritten ) { progress += bytesWritten; } ) );
      Assert.Equal( 10000, progress );
      // The source stops at 10000, so the copy reads no further than the count.
      Assert.Equal( 10000, source.Position );
      Assert.Equal( Data.Take( 10000 ), dest.ToArray() );
    }

    [Fact]
    public void RejectsBadSizesAndAnEarlyEnd()
    {
      Assert.Throws<ArgumentOutOfRangeException>( () => StreamCopy.Copy( new MemoryStream( Data ), new MemoryStream(), 0 ) );
      // Zero and -2 are refused; of these cases only -1 means copying to the end of the stream.
      Assert.Throws<ArgumentOutOfRangeException>( () => StreamCopy.Copy( new MemoryStream( Data ), new MemoryStream(), -2 ) );
      Assert.Throws<ArgumentNullException>( () => StreamCopy.Copy( null, new MemoryStream(), -1 ) );

      MemoryStream dest = new MemoryStream();
      Assert.Throws<EndOfStreamException>( () => StreamCopy.Copy( new MemoryStream( Data ), dest, 20001 ) );
      // Asking for one byte more than the source holds throws only after all 20000 bytes have been
      // written.
      Assert.Equal( 20000, dest.Length );
    }
  }
}
