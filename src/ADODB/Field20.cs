using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;

namespace ADODB
{
   /// <summary>
   /// COM interop type of the ADO interface, matched by this GUID, so the GUID, DispIds and
   /// marshaling must stay unchanged.
   /// </summary>
   [Guid("0000054c-0000-0010-8000-00aa006d2ea4")]
   [ComImport]
   [DefaultMember("Value")]
   public interface Field20 : _ADO
   {
      [DispId(0)]
      object Value
      {
         [DispId(0)]
         [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
         [return: MarshalAs(UnmanagedType.Struct)]
         get;
         [DispId(0)]
         [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
         [param: MarshalAs(UnmanagedType.Struct), In]
         set;
      }
   }
}
