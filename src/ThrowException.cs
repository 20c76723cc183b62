/*************************************************************************
 *
 * FILE NAME..: ThrowException.cs
 * 
 */
using System;

namespace Xceed.Utils.Exceptions
{
  ///<summary>
  ///Throws the exceptions raised by the stream classes.
  ///</summary>
  internal static class ThrowException
  {
    ///<summary>
    ///Throws an ArgumentOutOfRangeException that carries the parameter name, its value and the message.
    ///</summary>
    public static void ThrowArgumentOutOfRangeException( string paramName, object actualValue, string message )
    {
      throw new ArgumentOutOfRangeException( paramName, actualValue, message );
    }
  }
}
