/*************************************************************************
 *
 * FILE NAME..: ForwardOnlyStream.cs
 * 
 */
using System;
using System.IO;

namespace Streams.Tests
{
  ///<summary>
  ///A memory stream that cannot seek and returns at most four bytes a read, as a network or pipe
  ///stream would.
  ///</summary>
  internal class ForwardOnlyStream : MemoryStream
  {
    public ForwardOnlyStream( byte[] data )
      : base( data )
    {
    }

    public override bool CanSeek
    {
      get
      {
        return false;
      }
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      return base.Read( buffer, offset, Math.Min( count, 4 ) );
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      throw new NotSupportedException();
    }
  }
}
