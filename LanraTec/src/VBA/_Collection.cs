/*
 * Imports the VBA Collection dispatch interface as an embedded type identified by its GUID.
 * Managed code can then implement or call it with the DispIds that COM clients expect. Item, at
 * DispId 0, is the default member, so an indexed call with no member name reaches it.
 */
using System;
using System.Collections;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace VBA
{
    [ComImport, DefaultMember("Item"), Guid("A4C46780-499F-101B-BB78-00AA00383CBB"), TypeIdentifier]
    public interface _Collection : IEnumerable
    {
        /// <summary>
        /// DispId 0 is the default-member slot, matching DefaultMember("Item") above.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object Item([In, MarshalAs(UnmanagedType.Struct)] ref object Index);
        /// <summary>
        /// All four arguments pass as VARIANTs by reference; the last three are optional, so COM
        /// callers may leave them out.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        void Add([In, MarshalAs(UnmanagedType.Struct)] ref object Item, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Key, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Before, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object After);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
        int Count();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
        void Remove([In, MarshalAs(UnmanagedType.Struct)] ref object Index);
        /// <summary>
        /// DispId -4 is the standard enumerator slot: the custom marshaler converts the IEnumerator
        /// to IEnumVARIANT, which lets For Each loops in COM clients walk the collection.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        IEnumerator GetEnumerator();
    }
}
