/*
 * Computes an HMAC-SHA1, keyed by the constructor's key, over every byte that passes through Read
 * or Write, and forwards those bytes to or from an inner stream. The inner stream may be null, in
 * which case Write only hashes and reading is refused. Seeking is not supported, so the MAC
 * follows the exact order of the bytes. Once all data has passed through, ComputeFinalHash closes
 * the computation. Disposing closes the inner stream and clears the HMAC, and every later member
 * that calls CheckIfDisposed throws ObjectDisposedException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xceed.Utils.Exceptions;

namespace Xceed.Utils.Streams
{
  internal class SHA1Stream : Stream
  {
    /// <summary>
    /// May be null. CanRead then reports false, so Read throws, while Write still hashes and simply
    /// skips forwarding.
    /// </summary>
    private Stream m_innerStream;

    /// <summary>
    /// Set to null on dispose. CheckIfDisposed and Dispose use that null as the disposed flag.
    /// </summary>
    private HMACSHA1 m_hmacSha1;

    //The count of bytes 'hashed' (# of bytes written to the stream)
    private long m_count;

    public SHA1Stream( Stream inner, byte[] authenticationKey )
    {
      m_innerStream = inner;

      m_hmacSha1 = new HMACSHA1( authenticationKey );
    }

    public override bool CanRead
    {
      get
      {
        CheckIfDisposed();
        return ( ( m_innerStream != null ) && ( m_innerStream.CanRead ) );
      }
    }

    public override bool CanSeek
    {
      get
      {
        CheckIfDisposed();

        return false;
      }
    }

    public override bool CanWrite
    {
      get
      {
        CheckIfDisposed();
        // A null inner stream counts as writable, because Write can still feed bytes to the HMAC
        // without forwarding them.
        return ( ( m_innerStream == null ) || ( m_innerStream.CanWrite ) );
      }
    }

    public Stream InnerStream
    {
      get
      {
        return m_innerStream;
      }
    }

    public override long Length
    {
      get
      {
        CheckIfDisposed();
        throw new NotSupportedException( this.GetType().Name + " does not support seeking." );
      }
    }

    public override long Position
    {
      get
      {
        CheckIfDisposed();
        throw new NotSupportedException( this.GetType().Name + " does not support seeking." );
      }
      set
      {
        CheckIfDisposed();
        throw new NotSupportedException( this.GetType().Name + " does not support seeking." );
      }
    }

    public byte[] ComputeFinalHash()
    {
      // An empty final block ends the computation, so Hash covers every byte given to
      // TransformBlock by earlier Read and Write calls. Call it only after the last of those.
      m_hmacSha1.TransformFinalBlock( new byte[ 0 ], 0, 0 );
      return m_hmacSha1.Hash;
    }

    public override void Flush()
    {
      CheckIfDisposed();

      if( m_innerStream != null )
        m_innerStream.Flush();
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      CheckIfDisposed();
      throw new NotSupportedException( this.GetType().Name + " does not support seeking." );
    }

    public override void SetLength( long value )
    {
      CheckIfDisposed();
      throw new NotSupportedException( this.GetType().Name + " does not support seeking." );
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      CheckIfDisposed();
      if( !this.CanRead )
        throw new NotSupportedException( this.GetType().Name + " does not support reading." );

      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      if( offset < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The offset cannot be less than zero." );

      if( count < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count cannot be less than zero." );

      // Checked subtraction keeps the bound exact. For example, with a 16-byte buffer and offset
      // 10 only 6 bytes remain, so a count of 7 throws.
      if( count > ( checked( buffer.Length - offset ) ) )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count exceeds the buffer's remaining length after offset." );

      int bytesRead = m_innerStream.Read( buffer, offset, count );
      // Only the bytes actually returned are hashed, so the MAC matches what the caller received.
      // A read of 0 bytes at end of stream leaves the HMAC unchanged.
      if( bytesRead > 0 )
        m_hmacSha1.TransformBlock( buffer, offset, bytesRead, buffer, offset );

      return bytesRead;
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      CheckIfDisposed();

      if( !this.CanWrite )
        throw new NotSupportedException( this.GetType().Name + " does not support writing." );

      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      if( offset < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The offset cannot be less than zero." );

      if( count < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count cannot be less than zero." );

      if( count > ( checked( buffer.Length - offset ) ) )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count exceeds the buffer's remaining length after offset." );

      // Hashing happens before forwarding, so a null inner stream still contributes the bytes to
      // the MAC.
      if( count > 0 )
        m_hmacSha1.TransformBlock( buffer, offset, count, buffer, offset );

      // Checked, so a running total past long.MaxValue throws OverflowException instead of
      // wrapping. Only written bytes are counted, never read ones.
      m_count = checked( m_count + count );

      if( m_innerStream != null )
        m_innerStream.Write( buffer, offset, count );
    }

    protected override void Dispose( bool disposing )
    {
      // Testing the HMAC field makes a second Dispose a no-op. When disposing is false, only the
      // references are dropped and the inner stream is not closed.
      if( m_hmacSha1 != null )
      {
        if( disposing )
        {
          if( m_innerStream != null )
            m_innerStream.Close();

          m_hmacSha1.Clear();
        }

        m_innerStream = null;
        m_hmacSha1 = null;
      }
    }

    private void CheckIfDisposed()
    {
      if( m_hmacSha1 == null )
        throw new ObjectDisposedException( this.GetType().Name, "Cannot access a stream once it has been closed." );
    }
  }
}
