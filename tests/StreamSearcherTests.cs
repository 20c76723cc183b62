/*************************************************************************
 *
 * FILE NAME..: StreamSearcherTests.cs
 * 
 */
using System;
using System.IO;
using System.Text;
using Xceed.Utils.Streams;
using Xunit;

namespace Streams.Tests
{
  /// <summary>
  /// Checks that StreamSearcher leaves the stream just after the match for Find and ReverseFind.
  /// The tests use byte-array and uint patterns and one-of-several values, partial matches broken
  /// across reads, and both seekable and forward-only streams with the buffer size each gets.
  /// </summary>
  public class StreamSearcherTests
  {
    /// <summary>
    /// Returns a zero-filled array with value written at offset, in the byte order BitConverter
    /// uses.
    /// </summary>
    private static byte[] WithValueAt( int length, uint value, int offset )
    {
      byte[] data = new byte[ length ];
      BitConverter.GetBytes( value ).CopyTo( data, offset );
      return data;
    }

    [Fact]
    public void FindLeavesTheStreamJustAfterTheMatch()
    {
      MemoryStream stream = new MemoryStream( Encoding.ASCII.GetBytes( "abc\u0001\u0002\u0003\u0004xyz" ) );
      StreamSearcher searcher = new StreamSearcher( stream );

      // The uint is matched as the bytes 01 02 03 04 at offsets 3 to 6, lowest byte first.
      Assert.True( searcher.Find( 0x04030201 ) );
      Assert.Equal( 7, stream.Position );
      // The search goes on from position 7 and does not restart at the beginning, so the earlier
      // "abc" is missed.
      Assert.False( searcher.Find( Encoding.ASCII.GetBytes( "abc" ) ) );

      // A SlidingWindowStream seeks back inside its window.
      SlidingWindowStream window = new SlidingWindowStream( new MemoryStream( Encoding.ASCII.GetBytes( "0123456789abcdefghij" ) ), 32 );
      Assert.True( new StreamSearcher( window, 8 ).Find( Encoding.ASCII.GetBytes( "ab" ) ) );
      // Although reads go 8 bytes at a time, the stream ends at 12, right after "ab" at 10 and 11.
      Assert.Equal( 12, window.Position );
    }

    [Fact]
    public void BufferSizeFollowsWhetherTheStreamCanSeek()
    {
      Assert.Equal( 32768, new StreamSearcher( new MemoryStream(), -5 ).BufferSize );

      ForwardOnlyStream stream = new ForwardOnlyStream( Encoding.ASCII.GetBytes( "abPKx" ) );
      StreamSearcher searcher = new StreamSearcher( stream );
      // A stream that can't seek is read one byte at a time, so the search never reads past the
      // match; any other size is refused.
      Assert.Equal( 1, searcher.BufferSize );
      Assert.Throws<ArgumentOutOfRangeException>( () => searcher.BufferSize = 2 );

      Assert.True( searcher.Find( Encoding.ASCII.GetBytes( "PK" ) ) );
      Assert.Equal( 4, stream.Position );
    }

    [Fact]
    public void FindRetriesAMatchThatBeginsAtTheFirstByteOfARead()
    {
      MemoryStream stream = new MemoryStream( Encoding.ASCII.GetBytes( "xxxaabyy" ) );
      // The first 4-byte read ends with "a", a partial match. The next read begins with "a", which
      // breaks that match but starts the real one at 4.
      Assert.True( new StreamSearcher( stream, 4 ).Find( Encoding.ASCII.GetBytes( "ab" ) ) );
      Assert.Equal( 6, stream.Position );

      ForwardOnlyStream forwardOnly = new ForwardOnlyStream( Encoding.ASCII.GetBytes( "zzPPK\u0003\u0004rest" ) );
      Assert.True( new StreamSearcher( forwardOnly ).Find( Encoding.ASCII.GetBytes( "PK\u0003\u0004" ) ) );
      // The P at 2 begins a match that the P at 3 breaks; that P is tried again and matches at 3
      // to 6.
      Assert.Equal( 7, forwardOnly.Position );
    }

    [Fact]
    public void FindOneOfSeveralValuesRestartsAtTheByteThatBrokeAPartialMatch()
    {
      MemoryStream stream = new MemoryStream( Encoding.ASCII.GetBytes( "zzPPK\u0003\u0004rest" ) );
      int valueIndexFound;

      Assert.True( new StreamSearcher( stream ).Find( out valueIndexFound, 0x02014b50u, 0x04034b50u ) );
      // The index is the zero-based place, in the argument list, of the value found.
      Assert.Equal( 1, valueIndexFound );
      Assert.Equal( 7, stream.Position );
    }

    [Fact]
    public void FindOneOfSeveralValuesSeeksBackOnlyInTheCurrentRead()
    {
      MemoryStream stream = new MemoryStream( WithValueAt( 40000, 0x04034b50u, 36000 ) );
      int valueIndexFound;

      Assert.True( new StreamSearcher( stream ).Find( out valueIndexFound, 0x02014b50u, 0x04034b50u ) );
      Assert.Equal( 1, valueIndexFound );
      // With the 32768-byte buffer the match lies in the second read, and the stream is left at
      // 36004.
      Assert.Equal( 36004, stream.Position );

      ForwardOnlyStream forwardOnly = new ForwardOnlyStream( WithValueAt( 12, 0x02014b50u, 5 ) );
      Assert.True( new StreamSearcher( forwardOnly ).Find( out valueIndexFound, 0x02014b50u, 0x04034b50u ) );
      Assert.Equal( 0, valueIndexFound );
      // Read one byte at a time, the stream is already just after the match at 5 to 8.
      Assert.Equal( 9, forwardOnly.Position );
    }

    [Fact]
    public void ReverseFindSearchesBackToTheStartOrWithinRange()
    {
      // The value spans the boundary between the first 1 KB block and the next one.
      MemoryStream stream = new MemoryStream( WithValueAt( 5000, 0x06054b50u, 3974 ) );
      StreamSearcher searcher = new StreamSearcher( stream );

      stream.Seek( 0, SeekOrigin.End );
      Assert.False( searcher.ReverseFind( 0x06054b50u, true ) );

      stream.Seek( 0, SeekOrigin.End );
      // With true, the value across the block boundary is missed; the one-argument call finds it
      // and leaves the stream at 3978, after its last byte.
      Assert.True( searcher.ReverseFind( 0x06054b50u ) );
      Assert.Equal( 3978, stream.Position );
    }

    [Fact]
    public void ReverseFindWithoutContinuousSearchStopsAfterTheSecondaryBlock()
    {
      byte[] value = BitConverter.GetBytes( 0x06054b50u );
      MemoryStream stream = new MemoryStream( WithValueAt( 10000, 0x06054b50u, 100 ) );
      StreamSearcher searcher = new StreamSearcher( stream );

      stream.Position = 10000;
      Assert.False( searcher.ReverseFind( value, 1024, 2048, false ) );

      stream.Position = 10000;
      Assert.True( searcher.ReverseFind( value, 1024, 2048, true ) );
      // The value sits thousands of bytes before the end. It is found only with true, and the
      // stream is then left at 104.
      Assert.Equal( 104, stream.Position );
    }
  }
}
