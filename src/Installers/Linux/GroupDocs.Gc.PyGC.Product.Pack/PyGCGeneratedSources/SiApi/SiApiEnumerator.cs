/*
 * Connects managed enumerators with Python iterators through a three-value status code: 0 for an
 * item, 1 for the end and 2 for failure. WrpEnumerator reads this code from the native MoveNext
 * callback to step a Python iterator. SiApiEnumerator.MoveNext returns the same codes when native
 * code steps a managed enumerator held by a GCHandle. The rest of SiApiEnumerator converts
 * variants into enumerators and answers type checks and casts.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using GroupDocs.WrpGen.Interop;

namespace GroupDocs.WrpGen.Interop
{
  /// <summary>
  /// Forward-only IEnumerator over a Python iterator. Current keeps the last item and is not
  /// changed when the end is reached, and Reset throws NotImplementedException.
  /// </summary>
  internal sealed class WrpEnumerator : PyObjectHolder, IEnumerator
  {
    public Object Current
    { get; private set; }

    public unsafe Boolean MoveNext()
    {
      void* item = default;
      VariantArg value = default;
      // item receives the object reference and value receives its variant form.
      int res=PyApiOenumerator.MoveNext.Value((IntPtr)PyObjId, &item, &value);

      if (res == 2)
        throw PyExceptionFactory.CallbackInvalidOperation();

      if (res == 1)
        return false;

      // Conversion happens before release: the item reference is dropped with PyXdecRef only after
      // Current holds the managed value.
      Current = VariantMarshaler.ToVariant(&value, PyExceptionOrigin.PyCallback);
      ExchangeHost.PyXdecRef(new IntPtr(item));

      return true;
    }

    public void Reset()
    {
      throw new NotImplementedException();
    }

  }

  internal static class SiApiEnumerator
  {
    /// <summary>
    /// arg must be a GCHandle pointer to a managed IEnumerator. On an item, the current value is
    /// marshaled into value and 0 is returned. 1 means the end. Any exception gives 2, and it is
    /// reported first unless it is PyInterruptContextException.
    /// </summary>
    internal static unsafe int MoveNext(IntPtr arg, void** value)
    {
      try
      {
        GCHandle gchArr = GCHandle.FromIntPtr(arg);
        var arr = (IEnumerator)gchArr.Target;

        if (arr.MoveNext())
        {
          *value = VariantMarshaler.FromVariant(arr.Current, PyExceptionOrigin.PyInterrupt).ToPointer();
          return 0;
        }

        return 1;
      }
      catch (PyInterruptContextException)
      {
        return 2;
      }
      catch (Exception ex)
      {
        ExchangeHost.ReportException(ex);
        return 2;
      }
    }

    /// <summary>
    /// obj is stepped directly as an iterator and drained into an ArrayList. The returned
    /// enumerator walks that snapshot, and an Error result raises an exception from the origin.
    /// </summary>
    private static IEnumerator CreateEnumeratorFromPyIterator(IntPtr obj, PyExceptionOrigin origin)
    {
      ArrayList arrayList = new ArrayList();
      MoveNextResult nextResult;
      while ((nextResult = HlpList.MoveNext(obj, origin, out Object item)) == MoveNextResult.Ok)
      {
        arrayList.Add(item);
      }

      if (nextResult == MoveNextResult.Error)
        throw PyExceptionFactory.FromOrigin(origin);

      return arrayList.GetEnumerator();
    }

    /// <summary>
    /// A managed value is cast, an iterable is drained eagerly, and a struct value yields its
    /// Target. Any other kind throws NotImplementedException.
    /// </summary>
    internal static unsafe IEnumerator ToProtoEnumerator(VariantArg* arg, PyExceptionOrigin origin)
    {
      if ((*arg).Kind == VariantKind.ProtoValue)
      {
        return (IEnumerator)GenericMarshaler.ToObjInstance((*arg).Value);
      }

      if ((*arg).Kind == VariantKind.PyObjIterable)
      {
        return CreateEnumeratorFromPyIterator((*arg).Value, origin);
      }

      if ((*arg).Kind == VariantKind.SiApiStructValue)
      {
        return (IEnumerator)((GroupDocs.PyGC.WrpValueTypes.ISiApiStruct)GenericMarshaler.ToObjInstance((*arg).Value)).Target;
      }

      throw new NotImplementedException();
    }

    internal static unsafe int btp_IsAssignable(VariantArg* obj)
    {
      // Answers 1 when the variant holds an IEnumerator and 0 otherwise.
      return GenericMarshaler.ToVarNotNullInstance(obj) is IEnumerator ? 1 : 0;
    }

    /// <summary>
    /// Returns 1 with the result in argOut_1, 0 when the object is not an IEnumerator, and -1 on an
    /// exception. A null input counts as success.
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

        IEnumerator proto = obj as IEnumerator;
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

        var proto = obj as IEnumerator;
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
    /// Success is 1 and failure is 0 here.
    /// </summary>
    public unsafe static int btp_TypeOf(void** argOut_0)
    {
      try
      {
        *argOut_0 = GenericMarshaler.FromObjInstance(typeof(IEnumerator)).ToPointer();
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
}
