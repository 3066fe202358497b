/*
 * Declares the COM interop Fields collection, adding to Fields20 a read-only indexer that takes a
 * VARIANT index and returns a Field.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace ADODB
{
   [Guid("00000564-0000-0010-8000-00aa006d2ea4")]
   [ComImport]
   public interface Fields : Fields20
   {
      /// <summary>
      /// DispId 0 makes this indexer the collection's default member.
      /// </summary>
      [DispId(0)]
      Field this[[MarshalAs(UnmanagedType.Struct), In] object Index] { [DispId(0), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.Interface)] get; }
   }
}
