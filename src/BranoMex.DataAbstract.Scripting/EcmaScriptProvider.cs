/*
 * Hosts ECMAScript business-rule scripts for a data layer. One global engine runs the script
 * passed to LoadScript, and per-table or per-command subscripts are built on demand from the
 * schema's business-rule scripts. Setting Context publishes session, schema and server-only
 * globals into the engine and empties the subscript cache; each subscript copies those globals
 * when it is built. Each hook looks up a function of a fixed name on the global engine, then on
 * the matching subscript, calls each one that exists, and passes ref results such as allowed,
 * canRemove and canContinue from one call to the next. A shared fInScript flag turns every hook
 * into a no-op while another hook is running, and every hook rethrows the inner exception of a
 * TargetInvocationException.
 */
namespace BranoMex.DataAbstract.Scripting {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Drawing;
    using Microsoft.Scripting;
    using BranoMex.Script.EcmaScript;
    using BranoMex.Script.EcmaScript.Internal;
    using BranoMex.Script;
    using BranoMex.DataAbstract;
    using BranoMex.DataAbstract.Schema;
    using BranoMex.DataAbstract.Server;

    /// <summary>
    /// The class is a Component so it can sit on a designer surface; the members marked
    /// Browsable(false) are kept out of the property grid.
    /// </summary>
    [ToolboxBitmap(typeof(EcmaScriptProvider), "Glyphs.EcmaScriptProvider.png")]
    public class EcmaScriptProvider : Component, IScriptProvider {

        /// <summary>
        /// Returns the cached or newly built script component for a dataset (aDataTable true) or a
        /// command (false), or null when the name is unknown or has no script. Null results are not
        /// cached, so a name without rules is looked up in the schema again on every call. For
        /// commands only BusinessRulesServer is read, whatever aServer is.
        /// </summary>
        private EcmaScriptComponent GetSubscript(string s, bool aServer, bool aDataTable = true) {
            EcmaScriptComponent component;
            
            var lOriginal = s;
            // Builds the cache key from two prefixes; for example, "Orders" as a server table
            // becomes "Server: DataTable: Orders", and as a client command it becomes "Client:
            // Command: Orders". This keeps client, server, table and command entries for one name
            // apart.
            s = aDataTable ? "DataTable: " + s : "Command: " + s;
            s = aServer ? "Server: " + s : "Client: " + s;
            if (fSubscripts.TryGetValue(s, out component)) return component;

            SchemaBusinessRuleScript sc;

            if (aDataTable) {
                // The lookup uses the undecorated name kept in lOriginal, not the prefixed key.
                var lTable = fContext.Schema.FindDataset(lOriginal);
                if (lTable == null) return null;

                sc = aServer ? lTable.BusinessRulesServer : lTable.BusinessRulesClient;
            }
            else {
                var lCommand = fContext.Schema.Commands.FindItem(lOriginal);
                if (lCommand == null) return null;

                sc = lCommand.BusinessRulesServer;
            }

            // A missing rule object or an empty script yields null rather than an empty component,
            // so callers simply skip the subscript.
            if (sc == null || String.IsNullOrEmpty(sc.Script)) return null;
            
            // An unsupported language is an error, not a silent skip; a DAException reaches the
            // hook that asked for the subscript.
            if (SupportsLanguage(sc.ScriptLanguageStr)) {
                // Each subscript is configured like the global engine in the constructor, with the
                // same WhereBuilder type and the same fail, log, newGuid and newGuidString
                // helpers, so rule scripts see the same API.
                component = new EcmaScriptComponent();
                component.RunInThread = false;
                // Gives each subscript its own file name, such as "Orders.js", instead of the
                // engine's "script.js".
                component.SourceFileName = lOriginal + ".js";
                component.ExposeType(typeof(WhereBuilderWrapper), "WhereBuilder");
                component.Globals.SetVariable("fail", new ParamsDelegate(Fail));
                component.Globals.SetVariable("log", new ParamsDelegate(LogMessage));
                component.Globals.SetVariable("newGuid", new ParamsDelegate(NewGuid));
                component.Globals.SetVariable("newGuidString", new ParamsDelegate(NewGuidString));

                // The source is assigned here, but the script only runs after every global below
                // has been set, so top-level code can already use session, schema and the rest.
                component.Source = sc.Script;
                
                // leave this over...
                component.Globals.SetVariable("session", fEngine.Globals.GetVariable("session"));
                // These values are read from the global engine at build time. Because Context
                // clears fSubscripts whenever it changes, a cached subscript never holds globals
                // from an earlier context.
                component.Globals.SetVariable("schema", fEngine.Globals.GetVariable("schema"));
                component.Globals.SetVariable("isServer", fEngine.Globals.GetVariable("isServer"));

                // The connections, lda and schemas globals are copied only for server contexts,
                // just as the Context setter only defines them there.
                var lContext = fContext as IServerScriptContext;
                if (lContext != null) {
                    component.Globals.SetVariable("connections", fEngine.Globals.GetVariable("connections"));
                    component.Globals.SetVariable("lda", fEngine.Globals.GetVariable("lda"));

                    if (lContext is IRelativityServerScriptContext) component.Globals.SetVariable("schemas", fEngine.Globals.GetVariable("schemas"));
                }

                // Always Notify host app  of new Context object
                if (this.ContextChanged != null) ContextChanged(this, new EcmaScriptContextChangedArgs(component, fContext, lContext, null));
                
                // always run [once]
                try
                {
                    // Running the script once executes its top-level code, which defines the hook
                    // functions later looked up with GlobalObject.Get or HasFunction.
                    component.Run();
                }
                catch (TargetInvocationException lUnwrap)
                {
                    // Rethrows the script's own exception instead of the reflection wrapper, so
                    // callers see the real error type and message.
                    throw lUnwrap.InnerException;
                }

                // The component is cached only after Run succeeds. If Run throws, nothing is
                // stored, and the next request rebuilds the component and runs the script again.
                fSubscripts.Add(s, component);
                return component;
            }
            else throw new DAException("Scripting provider does not support scripting language: " + sc.ScriptLanguageStr);
        }

        /// <summary>
        /// Checks only the client table subscript, matching OnNewRow, which never looks at the
        /// global engine. Asking this can build and run the subscript.
        /// </summary>
        public bool get_HasOnNewRow(string aTable) {
            var lComponent = GetSubscript(aTable, false);
            return lComponent != null && lComponent.HasFunction("onNewRow");
        }

        /// <summary>
        /// True if any of three places could handle beforePost: the global engine, the server
        /// subscript (server contexts only), or the client subscript. These checks follow the same
        /// order BeforePost uses when it calls them.
        /// </summary>
        public bool get_HasBeforePost(string aTable) {
            // The global engine is tested with HasProperty, so any value named beforePost counts,
            // while subscripts are tested with HasFunction.
            if (fEngine.GlobalObject.HasProperty("beforePost")) return true;

            if (fIsServer) {
                var lServer = GetSubscript(aTable, true);
                if (lServer != null && lServer.HasFunction("beforePost")) return true;
            }

            var lClient = GetSubscript(aTable, false);
            if (lClient != null && lClient.HasFunction("beforePost")) return true;

            return false;
        }

        /// <summary>
        /// IndexerName gives this indexer the metadata name HasBeforeDelete, so its getter is
        /// get_HasBeforeDelete(string), in line with get_HasBeforePost and get_HasOnNewRow. Its
        /// checks mirror get_HasBeforePost for beforeDelete.
        /// </summary>
        [IndexerName("HasBeforeDelete")]
        [Browsable(false)]
        public bool this[string aTable] {
            get {
                if (fEngine.GlobalObject.HasProperty("beforeDelete")) return true;

                if (fIsServer) {
                    var lServer = GetSubscript(aTable, true);
                    if (lServer != null && lServer.HasFunction("beforeDelete")) return true;
                }

                var lClient = GetSubscript(aTable, false);
                if (lClient != null && lClient.HasFunction("beforeDelete")) return true;

                return false;
            }
        }

        [Browsable(false)]
        public IScriptContext Context {
            get { return fContext; }
            // Assigning the same instance again does nothing. Any other value replaces the
            // context, empties the subscript cache and rebuilds the engine globals. ContextChanged
            // is raised only for a non-null context.
            set {
                if (value == fContext) return;

                fContext = value;
                // Clearing the cache forces subscripts to be rebuilt, so they copy the new
                // session, schema and server globals.
                fSubscripts.Clear();
                // A null context removes every global this setter may have defined. Each removal
                // is guarded by GlobalContainsVar, so only names that exist are removed.
                if (value == null) {
                    fLDA = null;
                    if (GlobalContainsVar("lda")) fEngine.Globals.RemoveVariable("lda");
                    
                    if (GlobalContainsVar("session")) fEngine.Globals.RemoveVariable("session");
                    if (GlobalContainsVar("isServer")) fEngine.Globals.RemoveVariable("isServer");
                    if (GlobalContainsVar("schema")) fEngine.Globals.RemoveVariable("schema");

                    if (GlobalContainsVar("connections")) fEngine.Globals.RemoveVariable("connections");
                    if (GlobalContainsVar("schemas")) fEngine.Globals.RemoveVariable("schemas");
                }
                else {
                    // The session and schema are passed to scripts through wrapper objects, not as
                    // the raw context objects.
                    fEngine.Globals.SetVariable("session", new SessionWrapper(value.Session));
                    fEngine.Globals.SetVariable("isServer", value.IsServer);
                    fEngine.Globals.SetVariable("schema", new SchemaWrapper(value.Schema));

                    var lServerContext = value as IServerScriptContext;
                    if (lServerContext != null) {
                        // fIsServer decides whether BeforePost, BeforeDelete and their Has checks
                        // consult the server subscript.
                        fIsServer = true;

                        fEngine.Globals.SetVariable("connections", new ConnectionsInfo(lServerContext));
                        // fLDA keeps the wrapper around the newly created object; the delta hooks
                        // read its inner fLDA when they build DeltaWrapper.
                        fLDA = new LDAWrapper(lServerContext.CreateLDA());
                        fEngine.Globals.SetVariable("lda", fLDA);

                        // The schemas global exists only when the server context also implements
                        // IRelativityServerScriptContext.
                        if (lServerContext is IRelativityServerScriptContext) fEngine.Globals.SetVariable("schemas", new RelativityWrapper((IRelativityServerScriptContext)lServerContext));
                    }
                    else {
                        // On a client context, fLDA becomes null and the server-only globals are
                        // removed, so scripts cannot see connections, lda or schemas.
                        fLDA = null;
                        fIsServer = false;

                        if (GlobalContainsVar("connections")) fEngine.Globals.RemoveVariable("connections");
                        if (GlobalContainsVar("lda")) fEngine.Globals.RemoveVariable("lda");
                        if (GlobalContainsVar("schemas")) fEngine.Globals.RemoveVariable("schemas");
                    }

                    if (this.ContextChanged != null)
                        ContextChanged(this, new EcmaScriptContextChangedArgs(fEngine, fContext, lServerContext, null));
                }
            }
        }

        /// <summary>
        /// Reports whether the engine's global scope holds a variable; used before every
        /// RemoveVariable call. A null scope means nothing is defined. When the storage is a
        /// ScopeStorage, its HasValue is asked directly; otherwise Globals.ContainsVariable is
        /// used.
        /// </summary>
        private bool GlobalContainsVar(string s) {
            if (fEngine.GlobalObject.Scope == null) return false;
            var lStorage = fEngine.GlobalObject.Scope?.Storage as ScopeStorage;
            if (lStorage != null) return lStorage.HasValue(s, false);
            else return fEngine.Globals.ContainsVariable(s);
        }


        /// <summary>
        /// Cache of built subscripts, keyed by the "Server:/Client: DataTable:/Command: name"
        /// string from GetSubscript. Entries are added only after a successful run and are removed
        /// all together when Context changes.
        /// </summary>
        private Dictionary<string, EcmaScriptComponent> fSubscripts = new Dictionary<string, EcmaScriptComponent>();

        /// <summary>
        /// Backs the script function fail. It joins all arguments with single spaces and throws a
        /// ScriptException; for example, fail("bad", 3) gives the message "bad 3". It never
        /// returns; the object return type only fits ParamsDelegate.
        /// </summary>
        protected object Fail(params object[] args) {
            // With null or empty arguments the message is null. The loop bound is then -1, so the
            // loop does not run.
            string s = args == null || args.Length == 0 ? null : Convert.ToString(args[0]);
            for (int i = 1, lLast = (args == null ? 0 : args.Length) - 1; i <= lLast ; i++) {
                s = s + " " + Convert.ToString(args[i]);
            }

            throw new ScriptException(s);
        }


        /// <summary>
        /// Raised with the text of each script log call, but only when at least one handler is
        /// attached.
        /// </summary>
        public event EventHandler<EcmaScriptLogArgs> Log;

        /// <summary>
        /// Backs the script function log and joins its arguments the same way Fail does. When no
        /// handler is attached, no string is built at all. It always returns null to the script.
        /// </summary>
        protected object LogMessage(params object[] args) {
            if (this.Log != null) {
                string s = args == null || args.Length == 0 ? null : Convert.ToString(args[0]);
                for (int i = 1, lLast = (args == null ? 0 : args.Length) - 1; i <= lLast ; i++) {
                    s = s + " " + Convert.ToString(args[i]);
                }

                Log(this, new EcmaScriptLogArgs(s));
            }

            return null;
        }

        /// <summary>
        /// Raised with the engine or a newly built subscript, so a host can add its own globals
        /// before the script runs. For subscripts it fires before Run; for the engine it fires when
        /// a non-null Context is set.
        /// </summary>
        public event EventHandler<EcmaScriptContextChangedArgs> ContextChanged;

        /// <summary>
        /// Backs newGuid; any arguments are ignored and a Guid value is returned to the script.
        /// </summary>
        protected object NewGuid(params object[] args)
        {
            return Guid.NewGuid();
        }

        protected object NewGuidString(params object[] args)
        {
            // The "B" format gives 32 hex digits in hyphen-separated groups, enclosed in braces.
            return Guid.NewGuid().ToString("B");
        }

        /// <summary>
        /// Sets up the global engine with the same settings and helpers that GetSubscript gives
        /// each subscript. Context globals are added later by the Context setter.
        /// </summary>
        public EcmaScriptProvider() {
            fEngine = new EcmaScriptComponent();
            fEngine.RunInThread = false;
            fEngine.SourceFileName = "script.js";
            fEngine.ExposeType(typeof(WhereBuilderWrapper), "WhereBuilder");
            fEngine.Globals.SetVariable("fail", new ParamsDelegate(Fail));
            fEngine.Globals.SetVariable("log", new ParamsDelegate(LogMessage));
            fEngine.Globals.SetVariable("newGuid", new ParamsDelegate(NewGuid));
            fEngine.Globals.SetVariable("newGuidString", new ParamsDelegate(NewGuidString));
        }

        /// <summary>
        /// Returns the live cache itself, so changes made through it affect later GetSubscript
        /// lookups.
        /// </summary>
        [Browsable(false)]
        public Dictionary<string, EcmaScriptComponent> SubScripts { get { return fSubscripts; } }

        [Browsable(false)]
        public EcmaScriptComponent Engine { get { return fEngine; } }

        /// <summary>
        /// Replaces the global engine's source and runs it, which defines the global hook
        /// functions. The Has properties that test the global object depend on this call having
        /// happened.
        /// </summary>
        public void LoadScript(string aScript) {
            fEngine.Source = aScript;
            try
            {
                fEngine.Run();
            }
            catch (TargetInvocationException lUnwrap)
            {
                throw lUnwrap.InnerException;
            }
        }

        /// <summary>
        /// Comparison ignores case through ToLowerInvariant; for example, "JavaScript" and
        /// "ECMAScript" are accepted. A null name throws NullReferenceException.
        /// </summary>
        public bool SupportsLanguage(string aName) {
            aName = aName.ToLowerInvariant();
            return aName == "js" || aName == "javascript" || aName == "jscript" || aName == "ecmascript" || aName == "rsljavascript";
        }

        /// <summary>
        /// Reentrancy guard shared by every hook. While one hook runs, any other hook entered, for
        /// example from script code through a wrapper, returns at once without running script, and
        /// its ref values stay as they were.
        /// </summary>
        private bool fInScript;
        private EcmaScriptComponent fEngine;
        private IScriptContext fContext;
        private LDAWrapper fLDA;
        private bool fIsServer;

        /// <summary>
        /// Properties that test the global object report whether LoadScript defined a value of that
        /// name. Those hard-coded to true belong to hooks that also consult per-table or
        /// per-command subscripts, which these properties do not inspect.
        /// </summary>
        [Browsable(false)]
        public bool HasValidateDirectSQLAccess { get { return fEngine.GlobalObject.HasProperty("onValidateDirectSQLAccess"); } }
        [Browsable(false)]
        public bool HasValidateDataTableAccess { get { return true; } }
        [Browsable(false)]
        public bool HasValidateCommandAccess { get { return true; } }
        [Browsable(false)]
        public bool HasCreateTransaction { get { return fEngine.GlobalObject.HasProperty("onCreateTransaction"); } }
        [Browsable(false)]
        public bool HasBeforeRollback { get { return fEngine.GlobalObject.HasProperty("beforeRollback"); } }
        [Browsable(false)]
        public bool HasBeforeGetData { get { return fEngine.GlobalObject.HasProperty("beforeGetData"); } }
        [Browsable(false)]
        public bool HasBeforeCommit { get { return fEngine.GlobalObject.HasProperty("beforeCommit"); } }
        [Browsable(false)]
        public bool HasAfterRollback { get { return fEngine.GlobalObject.HasProperty("afterRollback"); } }
        [Browsable(false)]
        public bool HasAfterLogin { get { return fEngine.GlobalObject.HasProperty("afterLogin"); } }
        [Browsable(false)]
        public bool HasBeforeLogout { get { return fEngine.GlobalObject.HasProperty("beforeLogout"); } }
        [Browsable(false)]
        public bool HasDoLogout { get { return fEngine.GlobalObject.HasProperty("onLogout"); } }
        [Browsable(false)]
        public bool HasDoLogin { get { return fEngine.GlobalObject.HasProperty("onLogin"); } }
        [Browsable(false)]
        public bool HasAfterGetData { get { return fEngine.GlobalObject.HasProperty("afterGetData"); } }
        [Browsable(false)]
        public bool HasAfterCommit { get { return fEngine.GlobalObject.HasProperty("afterCommit"); } }
        [Browsable(false)]
        public bool HasUnknownSqlMacroIdentifier { get { return fEngine.GlobalObject.HasProperty("onUnknownSqlMacroIdentifier"); } }
        [Browsable(false)]
        public bool HasProcessError { get { return true; } }
        [Browsable(false)]
        public bool HasBeforeProcessDeltaChange { get { return true; } }
        [Browsable(false)]
        public bool HasBeforeProcessDelta { get { return true; } }
        [Browsable(false)]
        public bool HasAfterProcessDeltaChange { get { return true; } }
        [Browsable(false)]
        public bool HasAfterProcessDelta { get { return true; } }
        [Browsable(false)]
        public bool HasAfterExecuteCommand { get { return true; } }
        [Browsable(false)]
        public bool HasBeforeExecuteCommand { get { return true; } }

        /// <summary>
        /// Pattern shared by the simple hooks: set the guard, read the named global, call it with
        /// no arguments only if it is an EcmaScriptObject, and always clear the guard in finally. A
        /// missing name or a non-object value is skipped.
        /// </summary>
        public void AfterCommit() {
            if (fInScript) return;
            fInScript = true;
            try {
                try
                {
                    object lEvent = fEngine.GlobalObject.Get("afterCommit");
                    if (lEvent is EcmaScriptObject) (lEvent as EcmaScriptObject).Call();
                }
                catch (TargetInvocationException lUnwrap)
                {
                    throw lUnwrap.InnerException;
                }
            }
            finally {
                fInScript = false;
            }
        }

        /// <summary>
        /// Same pattern as AfterCommit, for the global beforeCommit function.
        /// </summary>
        public void BeforeCommit() {
            if (fInScript) return;
            fInScript = true;
            try {
                try
                {
                    object lEvent = fEngine.GlobalObject.Get("beforeCommit");
                    if (lEvent is EcmaScriptObject) (lEvent as EcmaScriptObject).Call();
                }
                catch (TargetInvocationException lUnwrap)
                {
                    throw lUnwrap.InnerException;
                }
            }
            finally {
                fInScript = false;
            }
        }

        /// <summary>
        /// Same pattern, for the global afterRollback function.
        /// </summary>
        public void AfterRollback() {
            if (fInScript) return;
            fInScript = true;
            try {
                try
                {
                    object lEvent = fEngine.GlobalObject.Get("afterRollback");
                    if (lEvent is EcmaScriptObject) (lEvent as EcmaScriptObject).Call();
                }
                catch (TargetInvocationException lUnwrap)
                {
                    throw lUnwrap.InnerException;
                }
            }
            finally {
                fInScript = false;
            }
        }

        /// <summary>
        /// Same pattern, for the global beforeRollback function.
        /// </summary>
        public void BeforeRollback() {
            if (fInScript) return;
            fInScript = true;
            try {
                try
                {
                    object lEvent = fEngine.GlobalObject.Get("beforeRollback");
                    if (lEvent is EcmaScriptObject) (lEvent as EcmaScriptObject).Call();
                }
                catch (TargetInvocationException lUnwrap)
                {
                    throw lUnwrap.InnerException;
                }
            }
            finally {
                fInScript = false;
            }
        }

        /// <summary>
        /// Same pattern; the global function is named onCreateTransaction.
        /// </summary>
        public void CreateTransaction() {
            if (fInScript) return;
            fInScript = true;
            try {
                try
                {
                    object lEvent = fEngine.GlobalObject.Get("onCreateTransaction");
                    if (lEvent is EcmaScriptObject) (lEvent as EcmaScriptObject).Call();
                }
                catch (TargetInvocationException lUnwrap)
                {
                    throw lUnwrap.InnerException;
                }
            }
            finally {
                fInScript = false;
            }
        }

        /// <summary>
        /// Consults only the global engine. The current aAllowed value is passed as the fourth
        /// argument, and the script's result, converted to boolean, replaces it. Without a handler,
        /// aAllowed comes back unchanged.
        /// </summary>
        public void ValidateDirectSQLAccess(string aSQL, string[] aParameterNames, object[] aParameterValues, ref bool aAllowed) {
            if (fInScript) return;
            fInScript = true;
            try {
                try
                {
                    object lEvent = fEngine.GlobalObject.Get("onValidateDirectSQLAccess");
                    if (lEvent is EcmaScriptObject) {
                        var lNames = new EcmaScriptArrayObject(fEngine.GlobalObject);
                        // The string[] is passed as object[] through array covariance, so the
                        // parameter names become a script array.
                        lNames.AddValues(aParameterNames as object[]);

                        var lValues = new EcmaScriptArrayObject(fEngine.GlobalObject);
                        lValues.AddValues(aParameterValues);

                        aAllowed = (lEvent as EcmaScriptObject).Call(aSQL, lNames, lValues, aAllowed).GetObjAsBoolean();
                    }
                }
                catch (TargetInvocationException lUnwrap)
                {
                    throw lUnwrap.InnerException;
                }
            }
            finally {
                fInScript = false;
            }
        }

        /// <summary>
        /// aValue is set to the identifier before the guard, so a reentrant call or a missing
        /// handler returns the identifier itself. For example, "Foo" comes back as "Foo" when
        /// nothing handles it.
        /// </summary>
        public void UnknownSqlMacroIdentifier(string aIdentifier, ref string aValue) {
            aValue = aIdentifier;
            if (fInScript) return;
            fInScript = true;
            try {
                try
                {
                    object lEvent = fEngine.GlobalObject.Get("onUnknownSqlMacroIdentifier");
                    if (lEvent is EcmaScriptObject) aValue = (lEvent as EcmaScriptObject).Call(aIdentifier).GetObjAsString();
                }
                catch (TargetInvocationException lUnwrap)
                {
                    throw lUnwrap.InnerException;
                }
            }
            finally {
                fInScript = false;
            }
        }

        /// <summary>
        /// Calls the global beforeGetData with the table names and a matching array of
        /// TableRequestWrapper objects. Only the global engine is consulted.
        /// </summary>
        public void BeforeGetData(string[] aTables, TableRequestInfo[] aRequestInfo) {
            if (fInScript) return;
            fInScript = true;
            try {
                try
                {
                    object lEvent = fEngine.GlobalObject.Get("beforeGetData");
                    if (lEvent is EcmaScriptObject) {
                        var lTables = new EcmaScriptArrayObject(fEngine.GlobalObject);
                        lTables.AddValues(aTables as object[]);

                        // The array is presized to the request count; a null aRequestInfo gives a
                        // size of 0.
                        var lInfo = new EcmaScriptArrayObject(fEngine.GlobalObject, aRequestInfo?.Length ?? 0);
                        // The loop bound is Length - 1, so three requests fill indexes 0 to 2,
                        // while null or empty input gives -1 and no iterations.
                        for (int i = 0, lLast = (aRequestInfo == null ? 0 : aRequestInfo.Length) - 1; i <= lLast ; i++)
                            lInfo.PutIndex(i, new TableRequestWrapper(aRequestInfo[i]));

                        (lEvent as EcmaScriptObject).Call(lTables, lInfo);
                    }
                }
                catch (TargetInvocationException lUnwrap)
                {
                    throw lUnwrap.InnerException;
                }
            }
            finally {
                fInScript = false;
            }
        }

        /// <summary>
        /// Mirrors BeforeGetData for the global afterGetData function.
        /// </summary>
        public void AfterGetData(string[] aTables, TableRequestInfo[] aRequestInfo) {
            if (fInScript) return;
            fInScript = true;
            try {
                try
                {
                    object lEvent = fEngine.GlobalObject.Get("afterGetData");
                    if (lEvent is EcmaScriptObject) {
                        var lTables = new EcmaScriptArrayObject(fEngine.GlobalObject);
                        lTables.AddValues(aTables as object[]);

                        var lInfo = new EcmaScriptArrayObject(fEngine.GlobalObject, aRequestInfo?.Length ?? 0);
                        for (int i = 0, lLast = (aRequestInfo == null ? 0 : aRequestInfo.Length) - 1; i <= lLast ; i++)
                            lInfo.PutIndex(i, new TableRequestWrapper(aRequestInfo[i]));

                        (lEvent as EcmaScriptObject).Call(lTables, lInfo);
                    }
                }
                catch (TargetInvocationException lUnwrap)
                {
                    throw lUnwrap.InnerException;
                }
            }
            finally {
                fInScript = false;
            }
        }

        /// <summary>
        /// Calls beforeProcessDelta first on the global engine and then on the server table
        /// subscript named after the delta. Both receive the same DeltaWrapper, so changes one
        /// makes to it are visible to the other. Depends on fLDA, which Context sets only for an
        /// IServerScriptContext.
        /// </summary>
        public void BeforeProcessDelta(Delta aDelta) {
            if (fInScript) return;
            fInScript = true;
            try {
                try
                {
                    DeltaWrapper lDelta = new DeltaWrapper(fLDA.fLDA, aDelta);
                    object lEvent = fEngine.GlobalObject.Get("beforeProcessDelta");
                    if (lEvent is EcmaScriptObject) (lEvent as EcmaScriptObject).Call(lDelta);

                    // Always asks for the server subscript here, regardless of fIsServer.
                    var lComponent = GetSubscript(aDelta.Name, true);
                    if (lComponent != null) {
                        lEvent = lComponent.GlobalObject.Get("beforeProcessDelta");
                        if (lEvent is EcmaScriptObject) (lEvent as EcmaScriptObject).Call(lDelta);
                    }
                }
                catch (TargetInvocationException lUnwrap)
                {
                    throw lUnwrap.InnerException;
                }
            }
            finally {
                fInScript = false;
            }
        }

        /// <summary>
        /// Mirrors BeforeProcessDelta for afterProcessDelta.
        /// </summary>
        public void AfterProcessDelta(Delta aDelta) {
            if (fInScript) return;
            fInScript = true;
            try {
                try
                {
                    DeltaWrapper lDelta = new DeltaWrapper(fLDA.fLDA, aDelta);
                    object lEvent = fEngine.GlobalObject.Get("afterProcessDelta");
                    if (lEvent is EcmaScriptObject) (lEvent as EcmaScriptObject).Call(lDelta);

                    var lComponent = GetSubscript(aDelta.Name, true);
                    if (lComponent != null) {
                        lEvent = lComponent.GlobalObject.Get("afterProcessDelta");
                        if (lEvent is EcmaScriptObject) (lEvent as EcmaScriptObject).Call(lDelta);
                    }
                }
                catch (TargetInvocationException lUnwrap)
                {
                    throw lUnwrap.InnerException;
                }
            }
            finally {
                fInScript = false;
            }
        }

        /// <summary>
        /// Passes aCanRemove along the chain: the global handler's boolean result becomes the input
        /// to the subscript handler. For example, if the global handler returns false, the
        /// subscript receives false and its own result is final. Afterwards, the row is sent to
        /// BeforeDelete or BeforePost.
        /// </summary>
        public void BeforeProcessDeltaChange(Delta aDelta, DeltaChange aChange, bool aWasRefreshed, ref bool aCanRemove) {
            if (fInScript) return;
            fInScript = true;
            try {
                try
                {
                    DeltaWrapper lDelta = new DeltaWrapper(fLDA.fLDA, aDelta);
                    // The row wrapper is chosen at the same index the change has inside the
                    // original delta.
                    DeltaWrapperRow lChange = lDelta[aDelta.IndexOf(aChange)];
                        
                    object lEvent = fEngine.GlobalObject.Get("beforeProcessDeltaChange");
                    if (lEvent is EcmaScriptObject) aCanRemove = (lEvent as EcmaScriptObject).Call(lDelta, lChange, aWasRefreshed, aCanRemove).GetObjAsBoolean();

                    var lComponent = GetSubscript(aDelta.Name, true);
                    if (lComponent != null) {
                        lEvent = lComponent.GlobalObject.Get("beforeProcessDeltaChange");
                        if (lEvent is EcmaScriptObject) aCanRemove = (lEvent as EcmaScriptObject).Call(lDelta, lChange, aWasRefreshed, aCanRemove).GetObjAsBoolean();
                    }
                }
                catch (TargetInvocationException lUnwrap)
                {
                    throw lUnwrap.InnerException;
                }
            }
            finally {
                fInScript = false;
            }

            // This runs after the finally block has cleared fInScript; otherwise BeforeDelete and
            // BeforePost would return at once. A reentrant entry returns early above, so the row
            // hooks are skipped too. The DeltaChange is passed on as the IRowHelper.
            if (aChange.Type == ChangeType.Delete) BeforeDelete(aChange);
            else BeforePost(aChange);
        }

        /// <summary>
        /// Same global-then-server-subscript order as BeforeProcessDeltaChange, but with no ref
        /// result and no follow-on row hooks.
        /// </summary>
        public void AfterProcessDeltaChange(Delta aDelta, DeltaChange aChange, bool aWasRefreshed) {
            if (fInScript) return;
            fInScript = true;
            try {
                try
                {
                    DeltaWrapper lDelta = new DeltaWrapper(fLDA.fLDA, aDelta);
                    DeltaWrapperRow lChange = lDelta[aDelta.IndexOf(aChange)];
                        
                    object lEvent = fEngine.GlobalObject.Get("afterProcessDeltaChange");
                    if (lEvent is EcmaScriptObject) (lEvent as EcmaScriptObject).Call(lDelta, lChange, aWasRefreshed);

                    var lComponent = GetSubscript(aDelta.Name, true);
                    if (lComponent != null) {
                        lEvent = lComponent.GlobalObject.Get("afterProcessDeltaChange");
                        if (lEvent is EcmaScriptObject) (lEvent as EcmaScriptObject).Call(lDelta, lChange, aWasRefreshed);
                    }
                }
                catch (TargetInvocationException lUnwrap)
                {
                    throw lUnwrap.InnerException;
                }
            }
            finally {
                fInScript = false;
            }
        }

        /// <summary>
        /// Scripts receive only aError.Message, not the exception. aCanContinue is passed through
        /// the global and then the subscript handler, each result replacing it. aError itself is
        /// never reassigned.
        /// </summary>
        public void ProcessError(Delta aDelta, DeltaChange aChange, ref bool aCanContinue, ref Exception aError) {
            if (fInScript) return;
            fInScript = true;
            try {
                try
                {
                    DeltaWrapper lDelta = new DeltaWrapper(fLDA.fLDA, aDelta);
                    DeltaWrapperRow lChange = lDelta[aDelta.IndexOf(aChange)];
                        
                    object lEvent = fEngine.GlobalObject.Get("onProcessError");
                    if (lEvent is EcmaScriptObject) aCanContinue = (lEvent as EcmaScriptObject).Call(lDelta, lChange, aCanContinue, aError.Message).GetObjAsBoolean();

                    var lComponent = GetSubscript(aDelta.Name, true);
                    if (lComponent != null) {
                        lEvent = lComponent.GlobalObject.Get("onProcessError");
                        if (lEvent is EcmaScriptObject) aCanContinue = (lEvent as EcmaScriptObject).Call(lDelta, lChange, aCanContinue, aError.Message).GetObjAsBoolean();
                    }
                }
                catch (TargetInvocationException lUnwrap)
                {
                    throw lUnwrap.InnerException;
                }
            }
            finally {
                fInScript = false;
            }
        }

        /// <summary>
        /// Runs the global handler and then the server table subscript's handler, passing aAllowed
        /// from one to the next. Each engine gets its own name and value arrays, built against its
        /// own GlobalObject.
        /// </summary>
        public void ValidateDataTableAccess(string aName, string[] aParameterNames, object[] aParameterValues, ref bool aAllowed) {
            if (fInScript) return;
            fInScript = true;
            try {
                try
                {
                    object lEvent = fEngine.GlobalObject.Get("onValidateDataTableAccess");
                    if (lEvent is EcmaScriptObject) {
                        var lNames = new EcmaScriptArrayObject(fEngine.GlobalObject);
                        lNames.AddValues(aParameterNames as object[]);

                        var lValues = new EcmaScriptArrayObject(fEngine.GlobalObject);
                        lValues.AddValues(aParameterValues);

                        aAllowed = (lEvent as EcmaScriptObject).Call(aName, lNames, lValues, aAllowed).GetObjAsBoolean();
                    }

                    // Runs even when the global engine has no handler, which is why
                    // HasValidateDataTableAccess always returns true.
                    var lComponent = GetSubscript(aName, true);
                    if (lComponent != null) {
                        lEvent = lComponent.GlobalObject.Get("onValidateDataTableAccess");
                        if (lEvent is EcmaScriptObject) {
                            var lNames = new EcmaScriptArrayObject(lComponent.GlobalObject);
                            lNames.AddValues(aParameterNames as object[]);

                            var lValues = new EcmaScriptArrayObject(lComponent.GlobalObject);
                            lValues.AddValues(aParameterValues);

                            aAllowed = (lEvent as EcmaScriptObject).Call(aName, lNames, lValues, aAllowed).GetObjAsBoolean();
                        }
                    }
                }
                catch (TargetInvocationException lUnwrap)
                {
                    throw lUnwrap.InnerException;
                }
            }
            finally {
                fInScript = false;
            }
        }

        /// <summary>
        /// Sends parameter names and values as two parallel script arrays, first to the global
        /// engine and then to the server command subscript, looked up with aDataTable false.
        /// </summary>
        public void BeforeExecuteCommand(string aSQL, string aCommandName, DataParameter[] aParameters) {
            if (fInScript) return;
            fInScript = true;
            try {
                try
                {
                    object lEvent = fEngine.GlobalObject.Get("beforeExecuteCommand");
                    if (lEvent is EcmaScriptObject) {
                        var lNames = new EcmaScriptArrayObject(fEngine.GlobalObject);
                        // Both arrays are filled by index from the same parameter array, so
                        // names[i] and values[i] always describe the same parameter. A null array
                        // yields two empty arrays.
                        for (int i = 0, lLast = (aParameters == null ? 0 : aParameters.Length) - 1; i <= lLast ; i++)
                            lNames.PutIndex(i, aParameters[i].Name);

                        var lValues = new EcmaScriptArrayObject(fEngine.GlobalObject);
                        for (int i = 0, lLast = (aParameters == null ? 0 : aParameters.Length) - 1; i <= lLast ; i++)
                            lValues.PutIndex(i, aParameters[i].Value);

                        (lEvent as EcmaScriptObject).Call(aSQL, aCommandName, lNames, lValues);
                    }

                    var lComponent = GetSubscript(aCommandName, true, false);
                    if (lComponent != null) {
                        lEvent = lComponent.GlobalObject.Get("beforeExecuteCommand");
                        if (lEvent is EcmaScriptObject) {
                            var lNames = new EcmaScriptArrayObject(lComponent.GlobalObject);
                            for (int i = 0, lLast = (aParameters == null ? 0 : aParameters.Length) - 1; i <= lLast ; i++)
                                lNames.PutIndex(i, aParameters[i].Name);

                            var lValues = new EcmaScriptArrayObject(lComponent.GlobalObject);
                            for (int i = 0, lLast = (aParameters == null ? 0 : aParameters.Length) - 1; i <= lLast ; i++)
                                lValues.PutIndex(i, aParameters[i].Value);

                            (lEvent as EcmaScriptObject).Call(aSQL, aCommandName, lNames, lValues);
                        }
                    }
                }
                catch (TargetInvocationException lUnwrap)
                {
                    throw lUnwrap.InnerException;
                }
            }
            finally {
                fInScript = false;
            }
        }

        /// <summary>
        /// Mirrors BeforeExecuteCommand for afterExecuteCommand and also passes aRowsAffected.
        /// </summary>
        public void AfterExecuteCommand(string aSQL, string aCommandName, DataParameter[] aParameters, int aRowsAffected) {
            if (fInScript) return;
            fInScript = true;
            try {
                try
                {
                    object lEvent = fEngine.GlobalObject.Get("afterExecuteCommand");
                    if (lEvent is EcmaScriptObject) {
                        var lNames = new EcmaScriptArrayObject(fEngine.GlobalObject);
                        for (int i = 0, lLast = (aParameters == null ? 0 : aParameters.Length) - 1; i <= lLast ; i++)
                            lNames.PutIndex(i, aParameters[i].Name);

                        var lValues = new EcmaScriptArrayObject(fEngine.GlobalObject);
                        for (int i = 0, lLast = (aParameters == null ? 0 : aParameters.Length) - 1; i <= lLast ; i++)
                            lValues.PutIndex(i, aParameters[i].Value);

                        (lEvent as EcmaScriptObject).Call(aSQL, aCommandName, lNames, lValues, aRowsAffected);
                    }

                    var lComponent = GetSubscript(aCommandName, true, false);
                    if (lComponent != null) {
                        lEvent = lComponent.GlobalObject.Get("afterExecuteCommand");
                        if (lEvent is EcmaScriptObject) {
                            var lNames = new EcmaScriptArrayObject(lComponent.GlobalObject);
                            for (int i = 0, lLast = (aParameters == null ? 0 : aParameters.Length) - 1; i <= lLast ; i++)
                                lNames.PutIndex(i, aParameters[i].Name);

                            var lValues = new EcmaScriptArrayObject(lComponent.GlobalObject);
                            for (int i = 0, lLast = (aParameters == null ? 0 : aParameters.Length) - 1; i <= lLast ; i++)
                                lValues.PutIndex(i, aParameters[i].Value);

                            (lEvent as EcmaScriptObject).Call(aSQL, aCommandName, lNames, lValues, aRowsAffected);
                        }
                    }
                }
                catch (TargetInvocationException lUnwrap)
                {
                    throw lUnwrap.InnerException;
                }
            }
            finally {
                fInScript = false;
            }
        }

        /// <summary>
        /// Same chain as ValidateDataTableAccess, but the subscript is looked up as a command, so
        /// its rules come from the command's BusinessRulesServer.
        /// </summary>
        public void ValidateCommandAccess(string aName, string[] aParameterNames, object[] aParameterValues, ref bool aAllowed) {
            if (fInScript) return;
            fInScript = true;
            try {
                try
                {
                    object lEvent = fEngine.GlobalObject.Get("onValidateCommandAccess");
                    if (lEvent is EcmaScriptObject) {
                        var lNames = new EcmaScriptArrayObject(fEngine.GlobalObject);
                        lNames.AddValues(aParameterNames as object[]);

                        var lValues = new EcmaScriptArrayObject(fEngine.GlobalObject);
                        lValues.AddValues(aParameterValues);

                        aAllowed = (lEvent as EcmaScriptObject).Call(aName, lNames, lValues, aAllowed).GetObjAsBoolean();
                    }

                    var lComponent = GetSubscript(aName, true, false);
                    if (lComponent != null) {
                        lEvent = lComponent.GlobalObject.Get("onValidateCommandAccess");
                        if (lEvent is EcmaScriptObject) {
                            var lNames = new EcmaScriptArrayObject(lComponent.GlobalObject);
                            lNames.AddValues(aParameterNames as object[]);

                            var lValues = new EcmaScriptArrayObject(lComponent.GlobalObject);
                            lValues.AddValues(aParameterValues);

                            aAllowed = (lEvent as EcmaScriptObject).Call(aName, lNames, lValues, aAllowed).GetObjAsBoolean();
                        }
                    }
                }
                catch (TargetInvocationException lUnwrap)
                {
                    throw lUnwrap.InnerException;
                }
            }
            finally {
                fInScript = false;
            }
        }

        /// <summary>
        /// Calls beforeDelete in a fixed order: the global engine, then the server table subscript
        /// (server contexts only), then the client table subscript. All handlers that exist receive
        /// the same row wrapper.
        /// </summary>
        public void BeforeDelete(IRowHelper aRow) {
            if (fInScript) return;
            fInScript = true;
            try {
                try
                {
                    RowHelperWrapper lRow = null;
                    object lEvent = fEngine.GlobalObject.Get("beforeDelete");
                    if (lEvent is EcmaScriptObject) {
                        // The wrapper is created only when the first handler is found, then reused
                        // by the later handlers.
                        lRow = lRow ?? new RowHelperWrapper(aRow);
                        (lEvent as EcmaScriptObject).Call(lRow);
                    }

                    if (fIsServer) {
                        var lServer = GetSubscript(aRow.TableName, true);
                        if (lServer != null) {
                            lEvent = lServer.GlobalObject.Get("beforeDelete");
                            if (lEvent is EcmaScriptObject) {
                                lRow = lRow ?? new RowHelperWrapper(aRow);
                                (lEvent as EcmaScriptObject).Call(lRow);
                            }
                        }
                    }

                    var lClient = GetSubscript(aRow.TableName, false);
                    if (lClient != null) {
                        lEvent = lClient.GlobalObject.Get("beforeDelete");
                        if (lEvent is EcmaScriptObject) {
                            lRow = lRow ?? new RowHelperWrapper(aRow);
                            (lEvent as EcmaScriptObject).Call(lRow);
                        }
                    }
                }
                catch (TargetInvocationException lUnwrap)
                {
                    throw lUnwrap.InnerException;
                }
            }
            finally {
                fInScript = false;
            }
        }

        /// <summary>
        /// Same order and wrapper sharing as BeforeDelete, for beforePost.
        /// </summary>
        public void BeforePost(IRowHelper aRow) {
            if (fInScript) return;
            fInScript = true;
            try {
                try
                {
                    RowHelperWrapper lRow = null;
                    object lEvent = fEngine.GlobalObject.Get("beforePost");
                    if (lEvent is EcmaScriptObject) {
                        lRow = lRow ?? new RowHelperWrapper(aRow);
                        (lEvent as EcmaScriptObject).Call(lRow);
                    }

                    if (fIsServer) {
                        var lServer = GetSubscript(aRow.TableName, true);
                        if (lServer != null) {
                            lEvent = lServer.GlobalObject.Get("beforePost");
                            if (lEvent is EcmaScriptObject) {
                                lRow = lRow ?? new RowHelperWrapper(aRow);
                                (lEvent as EcmaScriptObject).Call(lRow);
                            }
                        }
                    }

                    var lClient = GetSubscript(aRow.TableName, false);
                    if (lClient != null) {
                        lEvent = lClient.GlobalObject.Get("beforePost");
                        if (lEvent is EcmaScriptObject) {
                            lRow = lRow ?? new RowHelperWrapper(aRow);
                            (lEvent as EcmaScriptObject).Call(lRow);
                        }
                    }
                }
                catch (TargetInvocationException lUnwrap)
                {
                    throw lUnwrap.InnerException;
                }
            }
            finally {
                fInScript = false;
            }
        }

        /// <summary>
        /// Only the client table subscript is consulted. This matches get_HasOnNewRow.
        /// </summary>
        public void OnNewRow(IRowHelper aRow) {
            if (fInScript) return;
            fInScript = true;
            try {
                try
                {
                    var lComponent = GetSubscript(aRow.TableName, false);
                    if (lComponent != null) {
                        object lEvent = lComponent.GlobalObject.Get("onNewRow");
                        if (lEvent is EcmaScriptObject) (lEvent as EcmaScriptObject).Call(new RowHelperWrapper(aRow));
                    }
                }
                catch (TargetInvocationException lUnwrap)
                {
                    throw lUnwrap.InnerException;
                }
            }
            finally {
                fInScript = false;
            }
        }

        /// <summary>
        /// Copies each dictionary entry onto a script object, turning keys into strings through
        /// interpolation; for example, a key of 5 becomes "5". The dictionary is read only when a
        /// global afterLogin handler exists.
        /// </summary>
        public void AfterLogin(string userID, IDictionary aParameters) {
            if (fInScript) return;
            fInScript = true;
            try {
                try
                {
                    object lEvent = fEngine.GlobalObject.Get("afterLogin");
                    if (lEvent is EcmaScriptObject) {
                        var lValues = new EcmaScriptObject(fEngine.GlobalObject);
                        foreach (var k in aParameters.Keys) lValues.AddValue($"{k}", aParameters[k]);

                        (lEvent as EcmaScriptObject).Call(userID, lValues);
                    }
                }
                catch (TargetInvocationException lUnwrap)
                {
                    throw lUnwrap.InnerException;
                }
            }
            finally {
                fInScript = false;
            }
        }

        public void BeforeLogout() {
            if (fInScript) return;
            fInScript = true;
            try {
                try
                {
                    object lEvent = fEngine.GlobalObject.Get("beforeLogout");
                    if (lEvent is EcmaScriptObject) (lEvent as EcmaScriptObject).Call();
                }
                catch (TargetInvocationException lUnwrap)
                {
                    throw lUnwrap.InnerException;
                }
            }
            finally {
                fInScript = false;
            }
        }

        public void DoLogout() {
            if (fInScript) return;
            fInScript = true;
            try {
                try
                {
                    object lEvent = fEngine.GlobalObject.Get("onLogout");
                    if (lEvent is EcmaScriptObject) (lEvent as EcmaScriptObject).Call();
                }
                catch (TargetInvocationException lUnwrap)
                {
                    throw lUnwrap.InnerException;
                }
            }
            finally {
                fInScript = false;
            }
        }

        /// <summary>
        /// Returns false by default: when another hook is running, when no global onLogin exists,
        /// or when the script's result converts to false. Parameters are passed as one script
        /// object built the same way as in AfterLogin.
        /// </summary>
        public bool DoLogin(IDictionary aParameters) {
            bool lResult = false;
            if (fInScript) return lResult;
            fInScript = true;
            try {
                try
                {
                    object lEvent = fEngine.GlobalObject.Get("onLogin");
                    if (lEvent is EcmaScriptObject) {
                        var lValues = new EcmaScriptObject(fEngine.GlobalObject);
                        foreach (var k in aParameters.Keys) lValues.AddValue($"{k}", aParameters[k]);

                        lResult = (lEvent as EcmaScriptObject).Call(lValues).GetObjAsBoolean();
                    }
                }
                catch (TargetInvocationException lUnwrap)
                {
                    throw lUnwrap.InnerException;
                }
            }
            finally {
                fInScript = false;
            }
            return lResult;
        }
    }
}
