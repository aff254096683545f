/*
 * Adapts between managed collection interfaces and Python containers in both directions.
 * WrpCntList, WrpSqCntList and WrpCntCollection keep a Python object id and reach the object only
 * through native callbacks in PyApiOlist, PyApiOseq and PyApiUcol, turning negative result codes
 * into exceptions; their enumeration goes through WrpEnumerator. SiApiCntCollection works the
 * other way: native code calls its static entry points with a GCHandle pointer or a variant, they
 * act on a managed ICollection, and failures come back as status codes instead of exceptions. The
 * ToProto helpers choose a wrapper or a conversion from the variant's Kind, and
 * WrpReadOnlyCollection is filled by reading every item once.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using GroupDocs.WrpGen.Interop;

namespace GroupDocs.WrpGen.Interop
{
  /// <summary>
  /// Mutable IList view over a Python list. Nothing is cached: every read or write is a callback
  /// into the list, so a change made on either side is visible to the other on the next access.
  /// </summary>
  internal sealed class WrpCntList : PyObjectHolder, IList
  {
    public unsafe Object this[Int32 index]
    {
      get
      {
        // The callback fills arg through its address, and arg is converted to a managed value only
        // after a non-negative code.
        VariantArg arg = new VariantArg();
        int code = PyApiOlist.GetItem.Value((IntPtr)PyObjId, index, &arg);
        if (code < 0)
          throw PyExceptionFactory.FromListCallbackPyResult(code);

        return VariantMarshaler.ToVariant(&arg, PyExceptionOrigin.PyCallback);
      }
      set
      {
        // Index bounds are not checked here; the callback judges them, and a negative code becomes
        // an exception from PyExceptionFactory.
        int code = PyApiOlist.SetItem.Value((IntPtr)PyObjId, index, VariantMarshaler.FromVariant(value, PyExceptionOrigin.PyCallback));
        if (code < 0)
          throw PyExceptionFactory.FromListCallbackPyResult(code);
      }
    }

    /// <summary>
    /// Both flags are false because Add, Insert, Remove and Clear all pass through to the list.
    /// </summary>
    public Boolean IsFixedSize
    {
      get { return false; }
    }

    public Boolean IsReadOnly
    {
      get { return false; }
    }

    public Int32 Count
    {
      get
      {
        // Any negative length counts as failure, not only -1.
        int size = PyApiUcol.ListLength.Value((IntPtr)PyObjId);
        if (size < 0)
          throw PyExceptionFactory.CallbackInvalidOperation();

        return size;
      }
    }

    public Boolean IsSynchronized
    {
      get { return false; }
    }

    /// <summary>
    /// The lock object is this wrapper instance.
    /// </summary>
    public Object SyncRoot
    {
      get { return this; }
    }

    public Int32 Add(Object value)
    {
      // The callback returns the new item's position, so a negative value signals failure rather
      // than an index.
      int index = PyApiOlist.Add.Value((IntPtr)PyObjId, VariantMarshaler.FromVariant(value, PyExceptionOrigin.PyCallback));
      if (index < 0)
        throw PyExceptionFactory.CallbackInvalidOperation();

      return index;
    }

    public void Insert(Int32 index, Object value)
    {
      // An index equal to Count is allowed and appends. With 3 items, 0 to 3 pass and 4 throws.
      // Count is itself a callback, so this check costs one extra call.
      if (index < 0 || index > Count)
        throw new ArgumentOutOfRangeException("Arg_ParamName_Name", "Index must be within the bounds of the List");

      int code = PyApiOlist.Insert.Value((IntPtr)PyObjId, index, VariantMarshaler.FromVariant(value, PyExceptionOrigin.PyCallback));
      if (code < 0)
        throw PyExceptionFactory.FromListCallbackPyResult(code);
    }

    public void Remove(Object value)
    {
      // Only a negative result is treated as failure; any other value returns normally.
      if (PyApiOlist.Remove.Value((IntPtr)PyObjId, VariantMarshaler.FromVariant(value, PyExceptionOrigin.PyCallback)) < 0)
        throw PyExceptionFactory.CallbackInvalidOperation();
    }

    public void RemoveAt(Int32 index)
    {
      // Unlike Insert, the index must be strictly below Count. With 3 items, 0 to 2 pass and 3
      // throws.
      if (index < 0 || index >= Count)
        throw new ArgumentOutOfRangeException("Arg_ParamName_Name", "Index must be within the bounds of the List");

      if (PyApiUcol.RemoveAt.Value((IntPtr)PyObjId, index) < 0)
        throw PyExceptionFactory.CallbackInvalidOperation();
    }

    public void Clear()
    {
      if (PyApiUcol.Clear.Value((IntPtr)PyObjId) < 0)
        throw PyExceptionFactory.CallbackInvalidOperation();
    }

    public Boolean Contains(Object value)
    {
      // A negative result is failure, 1 means present, and any other non-negative value gives
      // false.
      int contains = PyApiOlist.Contains.Value((IntPtr)PyObjId, VariantMarshaler.FromVariant(value, PyExceptionOrigin.PyCallback));
      if (contains < 0)
        throw PyExceptionFactory.CallbackInvalidOperation();

      return contains == 1;
    }

    public Int32 IndexOf(Object value)
    {
      // -1 is passed through as the not-found answer, so only values below -1 raise.
      int index = PyApiOlist.IndexOf.Value((IntPtr)PyObjId, VariantMarshaler.FromVariant(value, PyExceptionOrigin.PyCallback));
      if (index < -1)
        throw PyExceptionFactory.CallbackInvalidOperation();

      return index;
    }

    public void CopyTo(Array array, Int32 index)
    {
      if (array == null)
        throw new ArgumentNullException("array", "array is null");

      if (index < 0)
        throw new ArgumentOutOfRangeException("index", "index is negative");

      if (array.Rank > 1)
        throw new ArgumentException("array is multidimensional");

      // Count is read once, so the space check and the loop use the same size. Example: array
      // Length 10, index 8 and 3 items leave 2 free slots, which is fewer than 3, so it throws.
      int size = Count;
      if (array.Length - index < size)
      {
        throw new ArgumentException("The number of elements in the source ICollection is greater than the available space from index to the end of the destination array");
      }

      for (int i = 0; i < size; i++)
      {
        // Each element is fetched through the indexer, one callback per item, while the
        // destination position advances.
        array.SetValue(this[i], index++);
      }
    }

    public IEnumerator GetEnumerator()
    {
      // A zero handle means no iterator was produced. The handle is wrapped in a WrpEnumerator
      // that shares this wrapper's HolderScope.
      IntPtr iter = PyApiUcol.GetEnumerator.Value((IntPtr)PyObjId);
      if (iter == IntPtr.Zero)
        throw PyExceptionFactory.CallbackInvalidOperation();

      return ProtoObjectMarshaler.ToPyObjHolder<WrpEnumerator>(iter, true, HolderScope);
    }

    /// <summary>
    /// Chooses the IList by the variant's Kind. A managed value is unwrapped and cast, an iterable
    /// gets a live WrpCntList, a sequence gets a read-only WrpSqCntList, and a struct value yields
    /// its Target. Any other kind throws NotImplementedException. Each cast throws
    /// InvalidCastException when the object is not an IList.
    /// </summary>
    internal static unsafe IList ToProtoList(VariantArg* arg, PyObjectHolderScope holderScope = null)
    {
      if ((*arg).Kind == VariantKind.ProtoValue)
      {
        return (IList)GenericMarshaler.ToObjInstance((*arg).Value);
      }

      if ((*arg).Kind == VariantKind.PyObjIterable)
      {
        return (IList)ProtoObjectMarshaler.ToPyObjHolder<WrpCntList>((*arg).Value, true, holderScope);
      }

      if ((*arg).Kind == VariantKind.PyObjSequence)
      {
        return (IList)ProtoObjectMarshaler.ToPyObjHolder<WrpSqCntList>((*arg).Value, true, holderScope);
      }

      if ((*arg).Kind == VariantKind.SiApiStructValue)
      {
        return (IList)((GroupDocs.PyGC.WrpValueTypes.ISiApiStruct)GenericMarshaler.ToObjInstance((*arg).Value)).Target;
      }

      throw new NotImplementedException();
    }
  }

  /// <summary>
  /// Read-only IList view over a Python sequence. Reads, Contains and IndexOf call back through
  /// PyApiOseq and PyApiUcol, and every mutating member throws NotImplementedException.
  /// </summary>
  internal sealed class WrpSqCntList : PyObjectHolder, IList
  {
    public unsafe Object this[Int32 index]
    {
      get
      {
        VariantArg arg = new VariantArg();
        int code = PyApiOseq.GetItem.Value((IntPtr)PyObjId, index, &arg);
        if (code < 0)
          throw PyExceptionFactory.FromListCallbackPyResult(code);

        // The value is converted first; only then is the reference held in arg released with
        // PyXdecRef, so arg must not be used afterwards.
        Object value = VariantMarshaler.ToVariant(&arg, PyExceptionOrigin.PyCallback);
        ExchangeHost.PyXdecRef(arg.Value);
        return value;
      }
      set
      {
        throw new NotImplementedException();
      }
    }

    public Boolean IsFixedSize
    {
      // True here, in line with the mutators below that all throw.
      get { return true; }
    }

    public Boolean IsReadOnly
    {
      get { return true; }
    }

    public Int32 Count
    {
      get
      {
        // The length comes from ObjectLength, whereas WrpCntList uses ListLength.
        int size = PyApiUcol.ObjectLength.Value((IntPtr)PyObjId);
        if (size < 0)
          throw PyExceptionFactory.CallbackInvalidOperation();

        return size;
      }
    }

    public Boolean IsSynchronized
    {
      get { return false; }
    }

    public Object SyncRoot
    {
      get { return this; }
    }

    public Int32 Add(Object value)
    {
      throw new NotImplementedException("The list is read-only. The 'Add' method is not imlemented");
    }

    public void Clear()
    {
      throw new NotImplementedException("The list is read-only. The 'Clear' method is not imlemented");
    }

    public Boolean Contains(Object value)
    {
      // Same result mapping as in WrpCntList: negative is failure, 1 is true, anything else is
      // false.
      int contains = PyApiOseq.Contains.Value((IntPtr)PyObjId, VariantMarshaler.FromVariant(value, PyExceptionOrigin.PyCallback));
      if (contains < 0)
        throw PyExceptionFactory.CallbackInvalidOperation();

      return contains == 1;
    }

    public void CopyTo(Array array, Int32 index)
    {
      if (array == null)
        throw new ArgumentNullException("array", "array is null");

      if (index < 0)
        throw new ArgumentOutOfRangeException("index", "index is negative");

      if (array.Rank > 1)
        throw new ArgumentException("array is multidimensional");

      // Count is a callback. It is read here and again on every loop test, and each item costs one
      // more callback through the indexer.
      if (array.Length - index < Count)
      {
        throw new ArgumentException("The number of elements in the source ICollection is greater than the available space from index to the end of the destination array");
      }

      for (int i = 0; i < Count; i++)
      {
        array.SetValue(this[i], index++);
      }
    }

    public IEnumerator GetEnumerator()
    {
      IntPtr iter = PyApiUcol.GetEnumerator.Value((IntPtr)PyObjId);
      if (iter == IntPtr.Zero)
        throw PyExceptionFactory.CallbackInvalidOperation();

      // This enumerator is given a null holder scope rather than HolderScope.
      return ProtoObjectMarshaler.ToPyObjHolder<WrpEnumerator>(iter, true, null);
    }

    public Int32 IndexOf(Object value)
    {
      int index = PyApiOseq.IndexOf.Value((IntPtr)PyObjId, VariantMarshaler.FromVariant(value, PyExceptionOrigin.PyCallback));
      // -1 is returned as not found, and only lower values raise.
      if (index < -1)
        throw PyExceptionFactory.CallbackInvalidOperation();

      return index;
    }

    public void Insert(Int32 index, Object value)
    {
      throw new NotImplementedException("The list is read-only. The 'Insert' method is not imlemented");
    }

    public void Remove(Object value)
    {
      throw new NotImplementedException("The list is read-only. The 'Remove' method is not imlemented");
    }

    public void RemoveAt(Int32 index)
    {
      throw new NotImplementedException("The list is read-only. The 'RemoveAt' method is not imlemented");
    }
  }

  /// <summary>
  /// Static entry points that native code calls with a GCHandle pointer to a managed collection or
  /// with variants. Each one catches its own exceptions and answers with a status value.
  /// PyInterruptContextException yields the failure value directly; any other exception is passed
  /// to ExchangeHost.ReportException first.
  /// </summary>
  internal static class SiApiCntCollection
  {
    internal static int SqLength(IntPtr listPtr)
    {
      try
      {
        // listPtr must come from GCHandle.ToIntPtr for a live handle. If its Target is not an
        // ICollection, the cast throws and the method returns -1 after reporting.
        GCHandle gchArr = GCHandle.FromIntPtr(listPtr);
        var arr = (ICollection)gchArr.Target;

        return arr.Count;
      }
      catch (PyInterruptContextException)
      {
        return -1;
      }
      catch (Exception ex)
      {
        ExchangeHost.ReportException(ex);
        return -1;
      }
    }

    internal static unsafe int SqContains(IntPtr listPtr, VariantArg* valuePtr)
    {
      try
      {
        GCHandle gchArr = GCHandle.FromIntPtr(listPtr);
        var arr = (ICollection)gchArr.Target;

        // A null search value matches only null items. Otherwise null items are skipped, so Equals
        // is always called on a non-null item with the search value as argument. Returns 1 at the
        // first match, 0 when there is none, and -1 on failure.
        object searchVal = VariantMarshaler.ToVariant(valuePtr, PyExceptionOrigin.PyInterrupt);
        if (searchVal == null)
        {
          foreach (var item in arr)
          {
            if (item == null)
              return 1;
          }
        }
        else
        {
          foreach (var item in arr)
          {
            if (item == null)
              continue;

            if (item.Equals(searchVal))
              return 1;
          }
        }

        return 0;
      }
      catch (PyInterruptContextException)
      {
        return -1;
      }
      catch (Exception ex)
      {
        ExchangeHost.ReportException(ex);
        return -1;
      }
    }

    internal static unsafe int CountOf(IntPtr listPtr, VariantArg* valuePtr)
    {
      try
      {
        GCHandle gchArr = GCHandle.FromIntPtr(listPtr);
        var arr = (ICollection)gchArr.Target;

        object searchVal = VariantMarshaler.ToVariant(valuePtr, PyExceptionOrigin.PyInterrupt);
        // Uses the same matching rule as SqContains but counts every match. For [1, null, 1],
        // searching 1 gives 2 and searching null gives 1.
        int matchCnt = 0;
        if (searchVal == null)
        {
          foreach (var item in arr)
          {
            if (item == null)
              matchCnt++;
          }
        }
        else
        {
          foreach (var item in arr)
          {
            if (item == null)
              continue;

            if (item.Equals(searchVal))
              matchCnt++;
          }
        }

        return matchCnt;
      }
      catch (PyInterruptContextException)
      {
        return -1;
      }
      catch (Exception ex)
      {
        ExchangeHost.ReportException(ex);
        return -1;
      }
    }

    internal static IntPtr CreateInstanceFromPyList(IntPtr arg)
    {
      try
      {
        // Builds a managed list from a Python list with HlpList and returns its instance pointer;
        // IntPtr.Zero signals failure.
        return GenericMarshaler.FromNotNullInstance(HlpList.CreateListFromPyList(arg, PyExceptionOrigin.PyInterrupt));
      }
      catch (PyInterruptContextException)
      {
        return IntPtr.Zero;
      }
      catch (Exception ex)
      {
        ExchangeHost.ReportException(ex);
        return IntPtr.Zero;
      }
    }

    internal static IntPtr CreateInstanceFromPyIterable(IntPtr arg)
    {
      try
      {
        // Same shape as CreateInstanceFromPyList, but built by
        // HlpList.CreateListFromPyIterableAndLength.
        return GenericMarshaler.FromNotNullInstance(HlpList.CreateListFromPyIterableAndLength(arg, PyExceptionOrigin.PyInterrupt));
      }
      catch (PyInterruptContextException)
      {
        return IntPtr.Zero;
      }
      catch (Exception ex)
      {
        ExchangeHost.ReportException(ex);
        return IntPtr.Zero;
      }
    }

    /// <summary>
    /// Returns an ICollection chosen by Kind. Unlike ToProtoList, the iterable and collection kinds
    /// are turned into lists by HlpList helpers, using the caller's origin, instead of live
    /// wrappers. Managed and struct values are unwrapped and cast, and other kinds throw
    /// NotImplementedException.
    /// </summary>
    internal static unsafe ICollection ToProtoCollection(VariantArg* arg, PyExceptionOrigin origin)
    {
      if ((*arg).Kind == VariantKind.ProtoValue)
      {
        return (ICollection)GenericMarshaler.ToObjInstance((*arg).Value);
      }

      if ((*arg).Kind == VariantKind.PyObjIterable)
      {
        return HlpList.CreateListFromPyList((*arg).Value, origin);
      }

      if ((*arg).Kind == VariantKind.PyObjCollection)
      {
        return HlpList.CreateListFromPyIterableAndLength((*arg).Value, origin);
      }

      if ((*arg).Kind == VariantKind.SiApiStructValue)
      {
        return (ICollection)((GroupDocs.PyGC.WrpValueTypes.ISiApiStruct)GenericMarshaler.ToObjInstance((*arg).Value)).Target;
      }

      throw new NotImplementedException();
    }

    internal static unsafe int btp_IsAssignable(VariantArg* obj)
    {
      // Answers 1 when the variant holds an ICollection and 0 otherwise.
      return GenericMarshaler.ToVarNotNullInstance(obj) is ICollection ? 1 : 0;
    }

    /// <summary>
    /// Status codes: 1 with the result written to argOut_1, 0 when the object is not an ICollection
    /// (argOut_1 is left as it was), and -1 on an exception. A null input counts as success and
    /// writes whatever FromObjInstance gives for null.
    /// </summary>
    public unsafe static int btp_CastTo(VariantArg* arg_0, void** argOut_1)
    {
      try
      {
        Object obj = GenericMarshaler.ToVarInstance(arg_0);
        if (obj == null)
        {
          *argOut_1 = GenericMarshaler.FromObjInstance(obj).ToPointer();
          return 1;
        }

        ICollection proto = obj as ICollection;
        if (proto != null)
        {
          *argOut_1 = GenericMarshaler.FromObjInstance(proto).ToPointer();
          return 1;
        }

        return 0;
      }
      catch (PyInterruptContextException)
      {
        return -1;
      }
      catch (Exception ex)
      {
        ExchangeHost.ReportException(ex);
        return -1;
      }

    }

    /// <summary>
    /// Takes the same steps and returns the same codes as btp_CastTo.
    /// </summary>
    public unsafe static int btp_CastAs(VariantArg* arg_0, void** argOut_1)
    {
      try
      {
        Object obj = GenericMarshaler.ToVarInstance(arg_0);
        if (obj == null)
        {
          *argOut_1 = GenericMarshaler.FromObjInstance(obj).ToPointer();
          return 1;
        }

        var proto = obj as ICollection;
        if (proto != null)
        {
          *argOut_1 = GenericMarshaler.FromObjInstance(proto).ToPointer();
          return 1;
        }

        return 0;
      }
      catch (PyInterruptContextException)
      {
        return -1;
      }
      catch (Exception ex)
      {
        ExchangeHost.ReportException(ex);
        return -1;
      }
    }

    /// <summary>
    /// Writes the ICollection type object to argOut_0. Here success is 1 and failure is 0, not -1.
    /// </summary>
    public unsafe static int btp_TypeOf(void** argOut_0)
    {
      try
      {
        *argOut_0 = GenericMarshaler.FromObjInstance(typeof(ICollection)).ToPointer();
        return 1;
      }
      catch (PyInterruptContextException)
      {
        return 0;
      }
      catch (Exception ex)
      {
        ExchangeHost.ReportException(ex);
        return 0;
      }
    }
  }

  /// <summary>
  /// ICollection view over a Python object. Count comes from ObjectLength, and items are read only
  /// by enumeration through a WrpEnumerator, since there is no indexer.
  /// </summary>
  internal sealed class WrpCntCollection : PyObjectHolder, ICollection, IEnumerable
  {
    public Int32 Count
    {
      get
      {
        int size = PyApiUcol.ObjectLength.Value((IntPtr)PyObjId);
        if (size < 0)
          throw PyExceptionFactory.CallbackInvalidOperation();

        return size;
      }
    }

    public Object SyncRoot
    {
      get { return this; }
    }

    public bool IsSynchronized => false;

    public void CopyTo(Array array, Int32 index)
    {
      if (array == null)
        throw new ArgumentNullException("array", "array is null");

      if (index < 0)
        throw new ArgumentOutOfRangeException("index", "index is negative");

      if (array.Rank > 1)
        throw new ArgumentException("array is multidimensional");

      // Example: array Length 5, index 3 and 3 items leave 2 slots, so it throws.
      if (array.Length - index < Count)
      {
        throw new ArgumentException("The number of elements in the source ICollection is greater than the available space from index to the end of the destination array");
      }

      // Items are copied through the enumerator. If it yields more items than Count reported
      // above, SetValue throws once index passes the end of the array.
      foreach (var item in this)
      {
        array.SetValue(item, index++);
      }
    }

    public IEnumerator GetEnumerator()
    {
      IntPtr iter = PyApiUcol.GetEnumerator.Value((IntPtr)PyObjId);
      if (iter == IntPtr.Zero)
        throw PyExceptionFactory.CallbackInvalidOperation();

      return ProtoObjectMarshaler.ToPyObjHolder<WrpEnumerator>(iter, true, HolderScope);
    }
  }

  /// <summary>
  /// CollectionBase created with a preset capacity. Add goes through List, CollectionBase's IList
  /// view over InnerList, and discards the returned index.
  /// </summary>
  internal sealed class WrpCollection : CollectionBase
  {
    public WrpCollection(Int32 capacity) : base(capacity)
    {
    }

    public void Add(Object value)
    {
      List.Add(value);
    }
  }

  internal sealed class WrpReadOnlyCollection : ReadOnlyCollectionBase
  {
    /// <summary>
    /// Reads the sequence length, then fetches each item by position, converts it with the given
    /// origin, and releases the fetched reference with PyXdecRef after conversion. A negative
    /// length or fetch code throws through PyExceptionFactory.FromOrigin. Items go straight into
    /// InnerList because ReadOnlyCollectionBase exposes no public Add.
    /// </summary>
    internal static unsafe WrpReadOnlyCollection CreateCollectionFromPySequence(IntPtr
seq,PyExceptionOrigin origin)
    {
      int size = PyApiUcol.SequenceLength.Value(seq);
      if (size < 0)
        throw PyExceptionFactory.FromOrigin(origin);

      WrpReadOnlyCollection collection = new WrpReadOnlyCollection();
      for (int i = 0; i < size; i++)
      {
        VariantArg value = new VariantArg();
        if (PyApiOseq.GetItem.Value(seq, i, &value) < 0)
          throw PyExceptionFactory.FromOrigin(origin);

        collection.InnerList.Add(VariantMarshaler.ToVariant(&value, origin));
        ExchangeHost.PyXdecRef(value.Value);
      }

      return collection;
    }

    /// <summary>
    /// The same loop over a list, using ListLength and PyApiOlist.GetItem to read each item.
    /// </summary>
    internal static unsafe WrpReadOnlyCollection CreateCollectionFromPyList(IntPtr listPtr, PyExceptionOrigin origin)
    {
      int size = PyApiUcol.ListLength.Value(listPtr);
      if (size < 0)
        throw PyExceptionFactory.FromOrigin(origin);

      WrpReadOnlyCollection collection = new WrpReadOnlyCollection();
      for (int i = 0; i < size; i++)
      {
        VariantArg value = new VariantArg();
        if (PyApiOlist.GetItem.Value(listPtr, i, &value) < 0)
          throw PyExceptionFactory.FromOrigin(origin);

        collection.InnerList.Add(VariantMarshaler.ToVariant(&value, origin));
      }

      return collection;
    }
  }
}
