/*************************************************************************
 *
 * FILE NAME..: TransientStream.cs
 * 
 */
using System;
using System.IO;

namespace Xceed.Utils.Streams
{
  ///<summary>
  ///Provides a stream that is considered transient and therefore may be closed by another object.
  ///Has the same functionality as a standard stream that has made available the underlying stream through a property.
  ///</summary>
  internal class TransientStream : Stream, ITransientStream, IPassThroughStream
  {
    private bool m_disposed = false;
    private Stream m_innerStream = null;

    private TransientStream()
    {
    }

    ///<summary>
    ///Initializes a new instance of the TransientStream class.
    ///</summary>
    ///<param name="innerStream">Stream to be used as the underlying stream.</param> 
    public TransientStream( Stream innerStream )
    {
      if( innerStream == null )
        throw new ArgumentNullException( "innerStream" );

      m_innerStream = innerStream;
    }

    ///<summary>
    ///Destructor
    ///</summary>
    ~TransientStream()
    {
      this.Dispose( false );
    }

    ///<summary>
    ///Gets or sets a value that flags this stream as being transient.
    ///</summary>
    public bool Transient
    {
      // Always transient: owners check this to leave the underlying stream open.
      get
      {
        return true;
      }

      set
      {
        // Setting true is accepted and ignored; only false is refused.
        if( value == false )
          throw new InvalidOperationException( "The TransientStream class does not allow the Transient property to be set to false." );
      }
    }

    ///<summary>
    ///Retrieves the inner stream contained by this Stream container.
    ///</summary>
    public Stream InnerStream
    {
      get
      {
        return m_innerStream;
      }
    }

    ///<summary>
    ///Returns a value indicating whether the inner stream, supports reading.
    ///</summary>
    public override bool CanRead
    {
      get
      {
        this.CheckIfDisposed();
        return m_innerStream.CanRead;
      }
    }

    ///<summary>
    ///Returns a value indicating whether the inner stream, supports seeking.
    ///</summary>
    public override bool CanSeek
    {
      get
      {
        this.CheckIfDisposed();
        return m_innerStream.CanSeek;
      }
    }

    ///<summary>
    ///Returns a value indicating whether the inner stream, supports writing.
    ///</summary>
    public override bool CanWrite
    {
      get
      {
        this.CheckIfDisposed();
        return m_innerStream.CanWrite;
      }
    }

    ///<summary>
    ///Returns the length of the inner stream.
    ///</summary>
    public override long Length
    {
      get
      {
        this.CheckIfDisposed();
        return m_innerStream.Length;
      }
    }

    ///<summary>
    ///Gets or sets the position of the stream.
    ///</summary>
    public override long Position
    {
      get
      {
        this.CheckIfDisposed();
        return m_innerStream.Position;
      }
      set
      {
        this.CheckIfDisposed();
        m_innerStream.Position = value;
      }
    }

    ///<summary>
    ///Flushes data from the inner stream.
    ///</summary>
    public override void Flush()
    {
      this.CheckIfDisposed();
      m_innerStream.Flush();
    }

    ///<summary>
    ///Seeks a position within the inner stream.
    ///</summary>
    public override long Seek( long offset, SeekOrigin origin )
    {
      this.CheckIfDisposed();
      return m_innerStream.Seek( offset, origin );
    }

    ///<summary>
    ///Sets the length of the stream.
    ///</summary>
    public override void SetLength( long value )
    {
      this.CheckIfDisposed();
      m_innerStream.SetLength( value );
    }

    ///<summary>
    ///Reads from the inner stream.
    ///</summary>
    public override int Read( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();
      return m_innerStream.Read( buffer, offset, count );
    }

    ///<summary>
    ///Writes to the inner stream.
    ///</summary>
    public override void Write( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();
      m_innerStream.Write( buffer, offset, count );
    }

    ///<summary>
    ///Reads a byte from the inner stream and advances position by one byte.
    ///</summary>
    public override int ReadByte()
    {
      this.CheckIfDisposed();
      return m_innerStream.ReadByte();
    }

    ///<summary>
    ///Writes a byte to the inner stream and advances position by one byte.
    ///</summary>
    public override void WriteByte( byte value )
    {
      this.CheckIfDisposed();
      m_innerStream.WriteByte( value );
    }

    ///<summary>
    ///Releases the unmanaged resources used by the TransientStream and optionally releases the managed resources. 
    ///</summary>
    ///<param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
    protected override void Dispose( bool disposing )
    {
      // Dispose and Close just drop the reference and mark the wrapper disposed, leaving the inner
      // stream open for its real owner. Later calls on the wrapper throw ObjectDisposedException.
      if( m_disposed == false )
      {
        m_innerStream = null;
        m_disposed = true;
      }
    }

    private void CheckIfDisposed()
    {
      if( m_disposed == true )
        throw new ObjectDisposedException( "TransientStream", "Cannot access a stream once it has been closed." );
    }
  }
}
