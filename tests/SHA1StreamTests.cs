/*************************************************************************
 *
 * FILE NAME..: SHA1StreamTests.cs
 * 
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xceed.Utils.Streams;
using Xunit;

namespace Streams.Tests
{
  /// <summary>
  /// Checks that SHA1Stream produces the same HMAC-SHA1 that HMACSHA1.HashData gives for the same
  /// key and data in three setups: with a null inner stream it only hashes, it can write through to
  /// an inner stream, or it can read from one. It also checks that the stream rejects bad buffer
  /// arguments, seeking, reading with no inner stream and any write after Dispose.
  /// </summary>
  public class SHA1StreamTests
  {
    private static readonly byte[] Key = Encoding.ASCII.GetBytes( "key" );
    private static readonly byte[] Data = Encoding.ASCII.GetBytes( "The quick brown fox jumps over the lazy dog" );

    [Fact]
    public void HashesTheBytesWrittenOrRead()
    {
      // Computed in one call over all 43 bytes, so matching it after the split writes below shows
      // that chunking doesn't change the hash.
      byte[] expected = HMACSHA1.HashData( Key, Data );

      SHA1Stream hashOnly = new SHA1Stream( null, Key );
      hashOnly.Write( Data, 0, 10 );
      hashOnly.Write( Data, 10, Data.Length - 10 );
      Assert.Equal( expected, hashOnly.ComputeFinalHash() );

      MemoryStream inner = new MemoryStream();
      SHA1Stream writer = new SHA1Stream( inner, Key );
      writer.Write( Data, 0, Data.Length );
      // The inner stream receives the written bytes unchanged while they are hashed.
      Assert.Equal( Data, inner.ToArray() );
      Assert.Equal( expected, writer.ComputeFinalHash() );

      // The buffer is larger than the data: only the bytes returned are hashed.
      SHA1Stream reader = new SHA1Stream( new MemoryStream( Data ), Key );
      byte[] buffer = new byte[ 100 ];
      Assert.Equal( Data.Length, reader.Read( buffer, 0, buffer.Length ) );
      // The second read is at end of data and returns 0; the hash still matches, so an empty read
      // adds nothing to it.
      Assert.Equal( 0, reader.Read( buffer, 0, buffer.Length ) );
      Assert.Equal( expected, reader.ComputeFinalHash() );
    }

    [Fact]
    public void RejectsBadArgumentsSeekingAndUseAfterDispose()
    {
      SHA1Stream stream = new SHA1Stream( new MemoryStream( Data ), Key );
      byte[] buffer = new byte[ 4 ];

      Assert.Throws<ArgumentNullException>( () => stream.Write( null, 0, 1 ) );
      Assert.Equal( "offset", Assert.Throws<ArgumentOutOfRangeException>( () => stream.Read( buffer, -1, 1 ) ).ParamName );
      Assert.Throws<ArgumentOutOfRangeException>( () => stream.Write( buffer, 0, -1 ) );
      // Offset 2 plus count 3 runs past the 4-byte buffer even though each value alone is in
      // range.
      Assert.Throws<ArgumentOutOfRangeException>( () => stream.Read( buffer, 2, 3 ) );
      Assert.Throws<NotSupportedException>( () => stream.Seek( 0, SeekOrigin.Begin ) );
      Assert.Throws<NotSupportedException>( () => stream.Position );
      Assert.Throws<NotSupportedException>( () => new SHA1Stream( null, Key ).Read( buffer, 0, 1 ) );

      stream.Dispose();
      Assert.Throws<ObjectDisposedException>( () => stream.Write( buffer, 0, 1 ) );
    }
  }
}
