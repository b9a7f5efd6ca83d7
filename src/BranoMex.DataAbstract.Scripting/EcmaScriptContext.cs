/*
 * Carries data for two script events: one describes the script engine, script context, server
 * context and an optional sub-script name, and the other carries a log message. Both are filled
 * once in their constructors and only read afterwards.
 */
using System;
using BranoMex.Script.EcmaScript;

namespace BranoMex.DataAbstract.Scripting
{
  public class EcmaScriptContextChangedArgs : EventArgs
  {
    BranoMex.Script.EcmaScriptComponent fEngine;
    string fSubScript;
    IScriptContext fContext;
    IServerScriptContext fServerContext;
    public EcmaScriptContextChangedArgs(BranoMex.Script.EcmaScriptComponent aEngine, IScriptContext aContext, IServerScriptContext aServerContext, string aSubScript)
    {
      fEngine = aEngine;
      fContext = aContext;
      fServerContext = aServerContext;
      fSubScript = aSubScript;
    }
    public BranoMex.Script.EcmaScriptComponent Engine
    {
      get { return fEngine; }
    }

    public bool IsSubscript
    {
      get
      {
        // Both a null and a zero-length sub-script name count as "not a sub-script".
        return !String.IsNullOrEmpty(fSubScript);
      }
    }

    public string SubScript
    {
      get
      {
        return fSubScript;
      }
    }

    public IScriptContext Context
    {
      get { return fContext; }
    }

    public IServerScriptContext ServerContext
    {
      get { return fServerContext; }
    }
  }

  public class EcmaScriptLogArgs : EventArgs
  {
    string fMessage;
    public EcmaScriptLogArgs(string aMessage)
    {
      fMessage = aMessage;
    }

    public string Message
    {
      get { return fMessage; }
    }
  }
}
