/*************************************************************************
 *
 * FILE NAME..: TransientStreamTests.cs
 * 
 */
using System;
using System.IO;
using Xceed.Utils.Streams;
using Xunit;

namespace Streams.Tests
{
  /// <summary>
  /// Checks that TransientStream forwards reads, writes, seeks and Length to its inner stream and
  /// reports itself transient. On Dispose it leaves the inner stream open with its data while
  /// refusing further use of itself, and it can't be switched back to non-transient.
  /// </summary>
  public class TransientStreamTests
  {
    [Fact]
    public void ForwardsCallsAndLeavesTheInnerStreamOpenOnDispose()
    {
      MemoryStream inner = new MemoryStream();
      TransientStream stream = new TransientStream( inner );

      stream.Write( new byte[] { 1, 2, 3 }, 0, 3 );
      stream.WriteByte( 4 );
      stream.Seek( 1, SeekOrigin.Begin );
      Assert.Equal( 2, stream.ReadByte() );
      // The wrapper and the inner stream share one position, so reading at 1 moves the inner
      // stream to 2.
      Assert.Equal( 2, inner.Position );
      Assert.Equal( 4, stream.Length );
      Assert.Same( inner, ( (IPassThroughStream)stream ).InnerStream );
      Assert.True( ( (ITransientStream)stream ).Transient );

      stream.Dispose();
      // Disposing the wrapper leaves the inner stream usable and holding all four bytes.
      Assert.True( inner.CanRead );
      Assert.Equal( new byte[] { 1, 2, 3, 4 }, inner.ToArray() );
      Assert.Throws<ObjectDisposedException>( () => stream.ReadByte() );
      Assert.Throws<ObjectDisposedException>( () => stream.Position );
    }

    [Fact]
    public void TransientCannotBeSetFalse()
    {
      ITransientStream stream = new TransientStream( new MemoryStream() );

      // Setting true again is accepted; setting false throws and the flag stays true.
      stream.Transient = true;
      Assert.Throws<InvalidOperationException>( () => stream.Transient = false );
      Assert.True( stream.Transient );
      Assert.Throws<ArgumentNullException>( () => new TransientStream( null ) );
    }
  }
}
