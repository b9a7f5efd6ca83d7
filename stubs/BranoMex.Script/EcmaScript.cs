// Stand-in for the BranoMex.Script engine: script objects, and the bridge between them and Jint.
using System;
using System.Collections.Generic;
using System.Globalization;
using Jint;
using Jint.Native;
using Jint.Native.Function;
using Jint.Native.Object;
using Jint.Runtime.Descriptors;
using Jint.Runtime.Interop;
using Microsoft.Scripting;
using Microsoft.Scripting.Runtime;

namespace BranoMex.Script.EcmaScript
{
  public sealed class Undefined
  {
    public static readonly Undefined Instance = new Undefined();

    private Undefined()
    {
    }

    public override string ToString()
    {
      return "undefined";
    }
  }

  public class ScriptException : Exception
  {
    public ScriptException(string aMessage) : base(aMessage)
    {
    }
  }

  // A script object; a script sees it through Get/GetIndex/Put/PutIndex.
  public class EcmaScriptObject
  {
    private Dictionary<string, object> fValues;

    public EcmaScriptObject(EcmaScriptObject aRoot)
    {
    }

    public virtual object Get(string aName)
    {
      object lValue;
      return fValues != null && fValues.TryGetValue(aName, out lValue) ? lValue : Undefined.Instance;
    }

    public virtual object GetIndex(int aIndex)
    {
      return Get(aIndex.ToString(CultureInfo.InvariantCulture));
    }

    public virtual object Put(string aName, object aValue)
    {
      if (fValues == null) fValues = new Dictionary<string, object>();
      fValues[aName] = aValue;
      return aValue;
    }

    public virtual object PutIndex(int aIndex, object aValue)
    {
      return Put(aIndex.ToString(CultureInfo.InvariantCulture), aValue);
    }

    public void AddValue(string aName, object aValue)
    {
      Put(aName, aValue);
    }

    public virtual object Call(params object[] aArgs)
    {
      throw new ScriptException("Object is not a function");
    }
  }

  public class EcmaScriptArrayObject : EcmaScriptObject
  {
    private List<object> fItems;

    public EcmaScriptArrayObject(EcmaScriptObject aRoot) : this(aRoot, 0)
    {
    }

    public EcmaScriptArrayObject(EcmaScriptObject aRoot, int aCapacity) : base(aRoot)
    {
      fItems = new List<object>(aCapacity);
    }

    public List<object> Items { get { return fItems; } }

    public void AddValues(object[] aValues)
    {
      if (aValues != null) fItems.AddRange(aValues);
    }

    public override object Get(string aName)
    {
      int lIndex;
      if (aName == "length") return fItems.Count;
      return Int32.TryParse(aName, out lIndex) ? GetIndex(lIndex) : base.Get(aName);
    }

    public override object GetIndex(int aIndex)
    {
      return aIndex >= 0 && aIndex < fItems.Count ? fItems[aIndex] : Undefined.Instance;
    }

    public override object Put(string aName, object aValue)
    {
      int lIndex;
      return Int32.TryParse(aName, out lIndex) ? PutIndex(lIndex, aValue) : base.Put(aName, aValue);
    }

    public override object PutIndex(int aIndex, object aValue)
    {
      while (fItems.Count <= aIndex) fItems.Add(Undefined.Instance);
      fItems[aIndex] = aValue;
      return aValue;
    }
  }

  public class GlobalObject : EcmaScriptObject
  {
    private Engine fEngine;
    private Scope fScope;

    internal GlobalObject(Engine aEngine, ScopeStorage aStorage) : base(null)
    {
      fEngine = aEngine;
      fScope = new Scope(aStorage);
    }

    public Scope Scope { get { return fScope; } }

    public bool HasProperty(string aName)
    {
      return fEngine.Global.HasProperty(aName);
    }

    public override object Get(string aName)
    {
      return Bridge.ToClr(fEngine, fEngine.GetValue(aName));
    }
  }

  // A script function handed to .NET.
  internal sealed class FunctionObject : EcmaScriptObject
  {
    private Engine fEngine;
    internal JsValue fFunction;

    public FunctionObject(Engine aEngine, JsValue aFunction) : base(null)
    {
      fEngine = aEngine;
      fFunction = aFunction;
    }

    public override object Call(params object[] aArgs)
    {
      return Bridge.ToClr(fEngine, fEngine.Invoke(fFunction, aArgs ?? new object[0]));
    }
  }

  internal static class Bridge
  {
    // A script value as .NET sees it: undefined, a function object, arrays and objects as array/script objects.
    internal static object ToClr(Engine aEngine, JsValue aValue)
    {
      if (aValue.IsUndefined()) return Undefined.Instance;
      if (aValue is Function) return new FunctionObject(aEngine, aValue);
      return FromClr(aValue.ToObject());
    }

    // Jint hands script arrays and objects to .NET as object[] and ExpandoObject.
    internal static object FromClr(object aValue)
    {
      var lArray = aValue as object[];
      if (lArray != null) {
        var lResult = new EcmaScriptArrayObject(null, lArray.Length);
        foreach (var lItem in lArray) lResult.Items.Add(FromClr(lItem));
        return lResult;
      }
      var lObject = aValue as IDictionary<string, object>;
      if (lObject != null) {
        var lResult = new EcmaScriptObject(null);
        foreach (var lPair in lObject) lResult.Put(lPair.Key, FromClr(lPair.Value));
        return lResult;
      }
      return aValue;
    }
  }

  // .NET to script: undefined, script functions back as themselves, other EcmaScriptObjects through a proxy.
  internal sealed class ClrToScriptConverter : IObjectConverter
  {
    public bool TryConvert(Engine aEngine, object aValue, out JsValue aResult)
    {
      if (aValue == Undefined.Instance) aResult = JsValue.Undefined;
      else if (aValue is FunctionObject) aResult = ((FunctionObject)aValue).fFunction;
      else if (aValue is EcmaScriptObject) aResult = new ObjectProxy(aEngine, (EcmaScriptObject)aValue);
      else aResult = null;
      return aResult != null;
    }
  }

  // Script to .NET: a script object or array given for an EcmaScriptObject parameter.
  internal sealed class ScriptToClrConverter : DefaultTypeConverter
  {
    public ScriptToClrConverter(Engine aEngine) : base(aEngine)
    {
    }

    public override bool TryConvert(object aValue, Type aType, IFormatProvider aFormatProvider, out object aResult)
    {
      if (typeof(EcmaScriptObject).IsAssignableFrom(aType)) {
        aResult = Bridge.FromClr(aValue);
        if (aResult == null || aType.IsInstanceOfType(aResult)) return true;
      }
      return base.TryConvert(aValue, aType, aFormatProvider, out aResult);
    }
  }

  // How a script sees an EcmaScriptObject: every property read and write goes to its Get/GetIndex/Put/PutIndex.
  internal sealed class ObjectProxy : ObjectInstance
  {
    private EcmaScriptObject fTarget;

    public ObjectProxy(Engine aEngine, EcmaScriptObject aTarget) : base(aEngine)
    {
      fTarget = aTarget;
      Prototype = aTarget is EcmaScriptArrayObject ? aEngine.Intrinsics.Array.PrototypeObject : aEngine.Intrinsics.Object.PrototypeObject;
    }

    public override PropertyDescriptor GetOwnProperty(JsValue aProperty)
    {
      if (aProperty.IsSymbol()) return base.GetOwnProperty(aProperty);
      int lIndex;
      var lName = aProperty.ToString();
      var lValue = Int32.TryParse(lName, out lIndex) ? fTarget.GetIndex(lIndex) : fTarget.Get(lName);
      return lValue == EcmaScript.Undefined.Instance ? PropertyDescriptor.Undefined : new PropertyDescriptor(FromObject(_engine, lValue), PropertyFlag.ConfigurableEnumerableWritable);
    }

    public override bool Set(JsValue aProperty, JsValue aValue, JsValue aReceiver)
    {
      if (aProperty.IsSymbol()) return base.Set(aProperty, aValue, aReceiver);
      int lIndex;
      var lName = aProperty.ToString();
      var lValue = Bridge.ToClr(_engine, aValue);
      if (Int32.TryParse(lName, out lIndex)) fTarget.PutIndex(lIndex, lValue);
      else fTarget.Put(lName, lValue);
      return true;
    }

    public override object ToObject()
    {
      return fTarget;
    }
  }
}
