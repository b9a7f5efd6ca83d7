// Stand-in for the BranoMex.Script engine: a script component whose work is done by Jint.
using System;
using BranoMex.Script.EcmaScript;
using Jint;
using Jint.Native.Function;
using Jint.Runtime.Interop;
using Microsoft.Scripting;

namespace BranoMex.Script
{
  public class EcmaScriptComponent
  {
    private Engine fEngine;
    private ScriptGlobals fGlobals;
    private GlobalObject fGlobalObject;

    public EcmaScriptComponent()
    {
      fEngine = new Engine(o =>
      {
        o.AddObjectConverter(new ClrToScriptConverter()).SetTypeConverter(e => new ScriptToClrConverter(e));
        // a script sees an object's own members (its runtime type, not the declared one)
        o.Interop.WrapObjectHandler = (e, aTarget, aType) => ObjectWrapper.Create(e, aTarget, null);
      });
      fGlobals = new ScriptGlobals(fEngine);
      fGlobalObject = new GlobalObject(fEngine, fGlobals.fStorage);
    }

    public bool RunInThread { get; set; }
    public string SourceFileName { get; set; }
    public string Source { get; set; }
    public ScriptGlobals Globals { get { return fGlobals; } }
    public GlobalObject GlobalObject { get { return fGlobalObject; } }

    public void Run()
    {
      fEngine.Execute(Source ?? String.Empty, SourceFileName);
    }

    public bool HasFunction(string aName)
    {
      return fEngine.GetValue(aName) is Function;
    }

    public void ExposeType(Type aType, string aName)
    {
      fEngine.SetValue(aName, TypeReference.CreateTypeReference(fEngine, aType));
    }
  }

  // The variables set from .NET: kept in a DLR ScopeStorage (the global object's Scope) and set in the engine.
  public class ScriptGlobals
  {
    private Engine fEngine;
    internal ScopeStorage fStorage = new ScopeStorage();

    internal ScriptGlobals(Engine aEngine)
    {
      fEngine = aEngine;
    }

    public void SetVariable(string aName, object aValue)
    {
      fStorage.SetValue(aName, false, aValue);
      fEngine.SetValue(aName, aValue);
    }

    public object GetVariable(string aName)
    {
      object lValue;
      return fStorage.TryGetValue(aName, false, out lValue) ? lValue : null;
    }

    public void RemoveVariable(string aName)
    {
      fStorage.DeleteValue(aName, false);
      fEngine.Global.RemoveOwnProperty(aName);
    }

    public bool ContainsVariable(string aName)
    {
      return fStorage.HasValue(aName, false);
    }
  }
}
