/*************************************************************************
 *
 * FILE NAME..: SlidingWindowStreamTests.cs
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
  /// Exercises SlidingWindowStream, which keeps the most recent bytes read from an inner stream so
  /// the caller can seek back inside them. The tests cover relative and absolute seeks,
  /// relative-position handles, copying bytes that leave the window to DiscardedDataStream, and a
  /// locked window that stops reads short rather than drop data. Data holds 0 to 99, so each byte
  /// read equals its own offset.
  /// </summary>
  public class SlidingWindowStreamTests
  {
    private static readonly byte[] Data = Enumerable.Range( 0, 100 ).Select( i => (byte)i ).ToArray();

    [Fact]
    public void ReadsThroughTheWindowAndSeeksBackAndForward()
    {
      SlidingWindowStream window = new SlidingWindowStream( new MemoryStream( Data ), 16 );

      Assert.Equal( 10, window.Read( new byte[ 10 ], 0, 10 ) );
      Assert.Equal( 6, window.Seek( -4, SeekOrigin.Current ) );
      // Reading 10 and seeking back 4 lands at 6, still inside the 16-byte window.
      Assert.Equal( 6, window.ReadByte() );

      // Forward past the window's end reads through; the window then holds bytes 11 to 26.
      window.SeekFromCurrentPosition( 20L );
      Assert.Equal( 27, window.Position );
      Assert.Equal( 27, window.ReadByte() );

      window.SeekFromCurrentPosition( -16L );
      // Reading 27 shifted the window to 12..27, so from 28 a seek of -16 reaches its first byte.
      // From 13, a seek of -2 would reach 11, which the window no longer holds, so it throws.
      Assert.Equal( 12, window.ReadByte() );
      Assert.Throws<ArgumentOutOfRangeException>( () => window.SeekFromCurrentPosition( -2L ) );

      // An absolute seek drops the bytes still unread in the window.
      Assert.Equal( 50, window.Seek( 50, SeekOrigin.Begin ) );
      Assert.Equal( 50, window.Position );
      Assert.Equal( 50, window.ReadByte() );

      // A seek forward goes on reading while the inner stream returns a few bytes a call.
      SlidingWindowStream forwardOnly = new SlidingWindowStream( new ForwardOnlyStream( Data ), 16 );
      // ForwardOnlyStream returns at most 4 bytes a read, so skipping 10 bytes takes more than one
      // read.
      forwardOnly.SeekFromCurrentPosition( 10L );
      Assert.Equal( 10, forwardOnly.Position );
      Assert.Equal( 10, forwardOnly.ReadByte() );
    }

    [Fact]
    public void RelativePositionsCountBytesAndSeekBack()
    {
      SlidingWindowStream window = new SlidingWindowStream( new MemoryStream( Data ), 32 );
      window.Read( new byte[ 5 ], 0, 5 );
      object handle = window.AddRelativePosition();
      window.Read( new byte[ 7 ], 0, 7 );

      // Seven bytes were read since the handle was added at 5.
      Assert.Equal( 7, window.GetRelativePosition( handle ) );
      window.SeekFromCurrentPosition( handle );
      Assert.Equal( 5, window.Position );
      Assert.Equal( 0, window.GetRelativePosition( handle ) );

      Assert.Equal( 0, window.SetRelativePosition( handle, 3 ) );
      window.SeekFromCurrentPosition( handle );
      // The handle was set 3 bytes behind position 5, so seeking to it lands at 2.
      Assert.Equal( 2, window.Position );
      Assert.Equal( 0, window.RemoveRelativePosition( handle ) );
    }

    [Fact]
    public void RejectsRemovedAndForeignHandles()
    {
      SlidingWindowStream window = new SlidingWindowStream( new MemoryStream( Data ), 32 );
      SlidingWindowStream other = new SlidingWindowStream( new MemoryStream( Data ), 32 );

      Assert.Throws<InvalidOperationException>( () => window.RemoveRelativePosition( other.AddRelativePosition() ) );

      object handle = window.AddRelativePosition();
      // A foreign handle is refused even once this window has handles of its own.
      Assert.Throws<InvalidOperationException>( () => window.RemoveRelativePosition( other.AddRelativePosition() ) );
      window.RemoveRelativePosition( handle );
      Assert.Throws<InvalidOperationException>( () => window.GetRelativePosition( handle ) );
      Assert.Throws<InvalidOperationException>( () => window.SeekFromCurrentPosition( handle ) );
      // An object that never came from AddRelativePosition gives ArgumentException, not
      // InvalidOperationException.
      Assert.Throws<ArgumentException>( () => window.SetRelativePosition( new object(), 0 ) );
    }

    [Fact]
    public void DiscardedDataStreamReceivesTheBytesFromWhereItWasSet()
    {
      SlidingWindowStream window = new SlidingWindowStream( new MemoryStream( Data ), 16 );
      window.Read( new byte[ 10 ], 0, 10 );
      MemoryStream discarded = new MemoryStream();
      window.DiscardedDataStream = discarded;

      // Bytes 10 to 33 never stay in the window; 34 to 38 are shifted out by the next read.
      window.Read( new byte[ 40 ], 0, 40 );
      object handle = window.AddRelativePosition();
      window.Read( new byte[ 5 ], 0, 5 );

      MemoryStream fromHandle = new MemoryStream();
      Assert.Equal( 5, window.FlushWindowToDiscardedDataStream( handle, fromHandle ) );
      // Only bytes 50 to 54, read after the handle was added, go to the given stream.
      Assert.Equal( Data.Skip( 50 ).Take( 5 ), fromHandle.ToArray() );

      Assert.Equal( 16, window.FlushWindowToDiscardedDataStream() );
      // Flushing sends the 16 bytes 39 to 54 still in the window. Bytes 0 to 9 were read before
      // the stream was set, so they never appear, and the copy to fromHandle added nothing here.
      Assert.Equal( Data.Skip( 10 ).Take( 45 ), discarded.ToArray() );
    }

    [Fact]
    public void LockedWindowKeepsItsDataAndReadsStopShort()
    {
      SlidingWindowStream window = new SlidingWindowStream( new MemoryStream( Data ), 10 );
      window.Read( new byte[ 4 ], 0, 4 );
      window.LockWindow();

      Assert.Equal( 8, window.Read( new byte[ 8 ], 0, 8 ) );
      // With size 10 the window now holds bytes 2 to 11, so the lock taken at offset 4 sits at
      // index 2.
      Assert.Equal( 2, window.WindowLockIndex );
      // Only 2 more bytes fit before the window would have to drop the locked byte 4, so this read
      // stops short.
      Assert.Equal( 2, window.Read( new byte[ 8 ], 0, 8 ) );
      window.Seek( -10, SeekOrigin.Current );
      Assert.Equal( 4, window.ReadByte() );

      window.UnlockWindow();
      Assert.Equal( 20, window.Read( new byte[ 20 ], 0, 20 ) );

      // A read larger than the whole window stops at the window's size.
      SlidingWindowStream fresh = new SlidingWindowStream( new MemoryStream( Data ), 10 );
      fresh.LockWindow();
      Assert.Equal( 10, fresh.Read( new byte[ 15 ], 0, 15 ) );
      fresh.Seek( -10, SeekOrigin.Current );
      // Seeking back 10 still reaches byte 0, which the lock kept.
      Assert.Equal( 0, fresh.ReadByte() );
    }
  }
}
