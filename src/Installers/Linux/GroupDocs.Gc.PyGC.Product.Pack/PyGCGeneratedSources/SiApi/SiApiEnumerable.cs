/*
 * Bridges IEnumerable between managed code and Python iterables. WrpEnumerable wraps a Python
 * object and hands out WrpEnumerator instances for iterators obtained through
 * PyApiUcol.GetEnumerator. PyApiOenumerator resolves the native MoveNext callback that those
 * enumerators call. SiApiEnumerable is the native-facing side: it returns a managed object's
 * enumerator through an out argument, fills an ArrayList by draining a Python iterator, and
 * answers type checks and casts with status codes, reporting unexpected exceptions to
 * ExchangeHost.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using GroupDocs.WrpGen.Interop;

namespace GroupDocs.WrpGen.Interop
{
  internal sealed class WrpEnumerable : PyObjectHolder, IEnumerable
  {
    public IEnumerator GetEnumerator()
    {
      // A zero handle means no iterator was produced. The new WrpEnumerator shares this holder's
      // HolderScope.
      IntPtr iter = PyApiUcol.GetEnumerator.Value((IntPtr)PyObjId);
      if (iter == IntPtr.Zero)
        throw PyExceptionFactory.CallbackInvalidOperation();

      return ProtoObjectMarshaler.ToPyObjHolder<WrpEnumerator>(iter, true, HolderScope);
    }
  }

  internal static class PyApiOenumerator
  {
    /// <summary>
    /// Resolved once, on first use, from callback category Oiter, slot 0. Passing true to Lazy
    /// makes that first resolution thread-safe.
    /// </summary>
    internal static Lazy<MoveNextDelegate> MoveNext
      = new Lazy<MoveNextDelegate>(
        () => ExchangeHost.GetPyStaticCallback<MoveNextDelegate>(PyCallbackCategories.Oiter, 0), true);

    /// <summary>
    /// StdCall signature of that callback. WrpEnumerator passes the iterator id and pointers that
    /// receive an item reference and its variant, then treats 2 as failure, 1 as the end and any
    /// other value as an item.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal unsafe delegate int MoveNextDelegate(IntPtr objId, void** item, VariantArg* value);
  }

  internal static class SiApiEnumerable
  {
    /// <summary>
    /// arg must be a GCHandle pointer to a managed IEnumerable. A new enumerator is written to
    /// value, and the method returns 0 on success and -1 on failure.
    /// </summary>
    internal static unsafe int GetEnumerator(IntPtr arg, PyObjectOutArg* value)
    {
      try
      {
        GCHandle gchArr = GCHandle.FromIntPtr(arg);
        var arr = (IEnumerable)gchArr.Target;

        GenericMarshaler.FromImplInstance(arr.GetEnumerator(), value);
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
    /// Drains the whole iterator into an ArrayList before returning, so the result is a snapshot
    /// that can be enumerated repeatedly. The iterator reference is released after the loop, both
    /// at normal end and on an Error result, before the error is raised.
    /// </summary>
    private static IEnumerable CreateEnumerableFromPyIterable(IntPtr obj, PyExceptionOrigin origin)
    {
      ArrayList arrayList = new ArrayList();
      IntPtr pyIter = PyApiUcol.GetEnumerator.Value(obj);
      if (pyIter == IntPtr.Zero)
        throw PyExceptionFactory.FromOrigin(origin);

      MoveNextResult nextResult;
      while ((nextResult = HlpList.MoveNext(pyIter, origin, out Object item)) == MoveNextResult.Ok)
      {
        arrayList.Add(item);
      }
      ExchangeHost.PyXdecRef(pyIter);

      if (nextResult == MoveNextResult.Error)
        throw PyExceptionFactory.FromOrigin(origin);

      return arrayList;
    }

    internal static IntPtr CreateInstanceFromPyIterable(IntPtr arg)
    {
      try
      {
        // Returns the ArrayList's instance pointer, or IntPtr.Zero on failure.
        return GenericMarshaler.FromNotNullInstance(CreateEnumerableFromPyIterable(arg, PyExceptionOrigin.PyInterrupt));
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
    /// A managed value is cast, an iterable is drained into an ArrayList with the given origin, and
    /// a struct value yields its Target. Any other kind throws NotImplementedException.
    /// </summary>
    internal static unsafe IEnumerable ToProtoEnumerable(VariantArg* arg, PyExceptionOrigin origin)
    {
      if ((*arg).Kind == VariantKind.ProtoValue)
      {
        return (IEnumerable)GenericMarshaler.ToObjInstance((*arg).Value);
      }

      if ((*arg).Kind == VariantKind.PyObjIterable)
      {
        return CreateEnumerableFromPyIterable((*arg).Value, origin);
      }

      if ((*arg).Kind == VariantKind.SiApiStructValue)
      {
        return (IEnumerable)((GroupDocs.PyGC.WrpValueTypes.ISiApiStruct)GenericMarshaler.ToObjInstance((*arg).Value)).Target;
      }

      throw new NotImplementedException();
    }

    internal static unsafe int btp_IsAssignable(VariantArg* obj)
    {
      // Answers 1 when the variant holds an IEnumerable and 0 otherwise.
      return GenericMarshaler.ToVarNotNullInstance(obj) is IEnumerable ? 1 : 0;
    }

    /// <summary>
    /// Returns 1 with the result in argOut_1, 0 when the object is not an IEnumerable, and -1 on an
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

        IEnumerable proto = obj as IEnumerable;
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

        var proto = obj as IEnumerable;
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
        *argOut_0 = GenericMarshaler.FromObjInstance(typeof(IEnumerable)).ToPointer();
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
