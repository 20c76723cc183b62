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
  ///A memory stream that cannot seek, as a network or pipe stream would be.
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

    public override long Seek( long offset, SeekOrigin origin )
    {
      throw new NotSupportedException();
    }
  }
}
