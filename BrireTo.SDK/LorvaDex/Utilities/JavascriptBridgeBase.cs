/*
 * Exposes C# objects to a JavaScript page that uses knockout. InjectObjectIntoJavascript reflects
 * over a target's public methods and properties and appends a matching window object to Script,
 * which GetScriptWithChecking wraps for the page. Calls from JavaScript come back through Invoke
 * as JSON carrying __key and __target; Invoke then updates a property filter, sets a property or
 * runs a method by reflection. In the other direction, PropertyChanged events from injected
 * targets become calls such as vm.Prop(value), but only for names the page put in that target's
 * filter. Those calls are queued, batched and passed to the abstract EvaluateScript. A target must
 * be injected before Invoke can reach it.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// bridge is used to call C# function from javascript and
    /// also to properties in C# that are bound to javascript vars
    /// </summary>
    public abstract class JavascriptBridgeBase : IDisposable
    {
        /// <summary>
        /// Receives either a single urgent script or a concatenated batch drained from the script
        /// queue.
        /// </summary>
        protected abstract Task EvaluateScript(string script);
        /// <summary>
        /// Serializes _SetPropFilter requests while they rebuild a filter list.
        /// </summary>
        private SemaphoreSlim _propFilterSemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Makes window.setProperty get emitted once across all targets; the first injection
        /// decides its mobile or desktop form.
        /// </summary>
        private bool _propSetterAdded;
        /// <summary>
        /// Maps each target name to the property names JavaScript asked to observe; each list
        /// starts empty at injection.
        /// </summary>
        private Dictionary<string, List<string>> _propFilter = new Dictionary<string, List<string>>();
        private Dictionary<string, Object> _targets = new Dictionary<string, Object>();
        /// <summary>
        /// Reverse map so a PropertyChanged sender can be turned back into its JavaScript name.
        /// </summary>
        private Dictionary<Object, string> _targetsToName = new Dictionary<Object, string>();
	    /// <summary>
	    /// Accumulates the output of every InjectObjectIntoJavascript and AddToInjectScript call.
	    /// </summary>
	    public string Script { get; private set; } = "";

        /// <summary>
        /// Applied around value formatting so numbers use '.' as the decimal separator inside
        /// generated JavaScript.
        /// </summary>
        private CultureInfo _usCult = new CultureInfo("en-US");

        /// <summary>
        /// Zero when idle. During a send it is set to 1 and then raised by one for each drained
        /// script.
        /// </summary>
        private int _scriptsInProgress = 0;
        private ConcurrentQueue<string> _scriptQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Read by QueueScript to start another send if the previous one started more than a second
        /// ago.
        /// </summary>
        private DateTime _lastQueueSendTime = DateTime.Now;

        public bool ShowDebug { get; set; }

        private readonly IPersistenceManager options;

        public JavascriptBridgeBase(IPersistenceManager options)
        {
            this.options = options;
        }

        public string GetScriptWithChecking()
        {
            // Retries every 200 ms until ko is defined, because the injected objects call
            // ko.observable and would fail earlier.
            return "function injectMe() {" +
                        "if (typeof(ko) != 'undefined'){" +
                    Script +
                    "}" +
                    "else {setTimeout(injectMe,200);}" +
                    "}" +
                    "injectMe();";
        }

        /// <summary>
        /// Called by javascript, when the specific method on the bridge is called
        /// </summary>
        /// <param name="json"></param>
        public async Task<object> Invoke(JObject json)
        {
            object res = null;

            // The key selects the action: "_SetPropFilter", "set_<Property>" or a public method
            // name.
            string key = json["__key"].ToString() ?? string.Empty;
            string t = json["__target"].ToString() ?? string.Empty;

            // An unknown target name produces a null result.
            if (_targets.TryGetValue(t, out var target))
            {
                switch (key)
                {
                    case "_SetPropFilter":
                        // Replaces the whole filter, then raises a change for each name so the
                        // page gets current values at once; for example, filters ["Speed"] queue
                        // "vm.Speed(12.5);".
                        if (_propFilter.TryGetValue(t, out var propNames))
                        {
                            await _propFilterSemaphore.WaitAsync();
                            try
                            {
                                propNames.Clear();
                                foreach(JToken n in json["__filters"])
                                {
                                    var name = n.ToString();
                                    propNames.Add(name);
                                    ViewModel_PropertyChanged(target, new PropertyChangedEventArgs(name));
                                }
                                // Targets that implement IBridgeTarget are told which properties
                                // are now needed.
                                if (target is IBridgeTarget bt)
                                {
                                    await bt.SetDataNeeded(propNames);
                                }
                            }
                            finally
                            {
                                _propFilterSemaphore.Release();
                            }
                        }
                        break;
                    default:
                        // For example, key "set_Volume" writes the public property Volume. The
                        // value is converted by the property's type name, so unsupported types
                        // receive null.
                        if (key.StartsWith("set_"))
                        {
                            var name = key.Substring(4);

                            var type = target.GetType();
                            var pi = type.GetProperty(name);
                            if (pi != null)
                            {
                                var value = GetValueFromTypeName(json, "__value", pi.PropertyType.Name);
                                pi.SetValue(_targets[t], value);
                            }
                        }
                        else
                        {
                            try
                            {
                                var type = target.GetType();
                                List<object> args = new List<object>();
                                // The method is found by name alone. Each argument is read from
                                // the JSON field named after the parameter, matching the object
                                // literal built in InjectObjectIntoJavascript.
                                var mi = type.GetMethod(key);
                                foreach (ParameterInfo p in mi.GetParameters())
                                {
                                    var pType = p.ParameterType;
                                    object val = GetValueFromTypeName(json, p.Name, pType.Name);
                                    args.Add(val);
                                }
                                res = type.InvokeMember(key,
                                            BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance,
                                            null,
                                            _targets[t],
                                            args.ToArray());
                            }
                            catch (Exception ex)
                            {
                                // Any exception, including a method that is not found, goes back
                                // to JavaScript as {Result:"Failure", Message:...} instead of
                                // propagating.
                                string exMsg = ex.ToFullExceptionString(Int32.MaxValue);
                                JObject resJobj = new JObject();
                                resJobj.Add("Result", "Failure");
                                resJobj.Add("Message", exMsg);
                                res = resJobj;
                            }
                        }
                        break;
                }
            }

            // A plain Task yields null without being awaited. A Task<T> is awaited and its Result
            // is read by reflection.
            if (res is Task task)
            {
                if (task.GetType() == typeof(Task))
                {
                    res = null;
                }
                else
                {
                    await task;
                    var taskResultProp = task.GetType().GetProperty("Result", BindingFlags.Public | BindingFlags.Instance);
                    res = taskResultProp?.GetValue(task) ?? null;
                }
            }

            return res;
        }

        public void AddToInjectScript(string script)
        {
            Script += script;
        }

        /// <summary>
        /// Converts by CLR short type name. Types not listed, such as Int64 or enums, give null.
        /// </summary>
        private static object GetValueFromTypeName(JObject json, string name, string typeName)
        {
            object value = null;
            
            switch(typeName)
            {
                case "Int32":
                    value = (int)json[name];
                    break;
                case "Single":
                    value = (float)json[name];
                    break;
                case "Double":
                    value = (double)json[name];
                    break;
                case "Boolean":
                    // Boolean accepts "true"/"false" or an integer, where a positive number means
                    // true; "2" gives true, while "0" or "abc" give false.
                    if (!bool.TryParse(json[name].ToString(), out bool tryBool))
                    {
                        if (int.TryParse(json[name].ToString(), out int tryInt))
                        {
                            tryBool = tryInt > 0;
                        }
                    }
                    value = tryBool;
                    break;
                case "JObject":
                    value = (JObject)json[name];
                    break;
                case "JArray":
                    value = (JArray)json[name];
                    break;
                case "String":
                case "string":
                    value = (string)json[name];
                    break;
            }
            return value;
        }

        /// <summary>
        /// Inject the bridge object to the script so the bridge function can be called from JS
        /// </summary>
        public void InjectObjectIntoJavascript(string name, object target, bool isMobile = false)
        {

            // A repeated name is ignored and the first target is kept.
            if (_targets.ContainsKey(name))
                return;

            _targets.Add(name, target);
            _targetsToName.Add(target, name);

            var type = target.GetType();
            // The undefined check stops a second run of the script from replacing an existing
            // window object.
            var script = "if (window." + name + " === undefined) { window." + name + " = {";
            
            try{
                // Takes public instance methods, including inherited ones, excluding property
                // accessors and other special names, sorted by name. Methods marked JsonIgnore are
                // skipped.
                var methodInfos = type.GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m => !m.IsSpecialName).OrderBy(p => p.Name).ToArray();
                foreach (MethodInfo method in methodInfos)
                {
                    Attribute result = Attribute.GetCustomAttribute(method, typeof(JsonIgnoreAttribute));
                    if (result == null) {
                        // determine the parameter and use the parameter names when creating the function in javascript
                        ParameterInfo[] parameters = method.GetParameters();
                        // For example, Save(string path, int n) becomes
                        // Save:function(path,n){...{__key:"Save", __target:"vm",
                        // path:path,n:n,}...}.
                        var signature = string.Join(",", parameters.Select(p => p.Name));
                        var jsonCreate = string.Empty;
                        foreach (ParameterInfo parameter in parameters)
                        {
                            jsonCreate += parameter.Name + ":" + parameter.Name + ",";
                        }

                    // The mobile form returns whatever invokeCSharp returns. The desktop form
                    // wraps csBridge.invoke in a Promise that resolves with parsed JSON from the
                    // first callback or raw data from the third.
                    if (isMobile) {
                            script +=
                                method.Name + ":function(" + signature + "){" +
                                    "return invokeCSharp({" +
                                        "__key:\"" + method.Name + "\", " +
                                        "__target:\"" + name + "\", " +
                                        jsonCreate +
                                    "})" +
                                "},\n";
                            ;
                        }
                        else {
                            script +=
                                method.Name + ":function(" + signature + "){" +
                                    "return new Promise(function(resolve,reject){" +
                                        "csBridge.invoke(JSON.stringify({" +
                                            "__key:\"" + method.Name + "\", " +
                                            "__target:\"" + name + "\", " +
                                            jsonCreate +
                                        "}), " +
                                        "function(data){resolve(JSON.parse(data));}, " +
                                        "reject, " +
                                        "function(data){resolve(data);}" +
                                        ");" +
                                    "});" +
                                "},\n";
                        }
                    }
                }
            }
            catch(Exception ex){
                var x = ex.ToFullExceptionString(Int32.MaxValue);
            }

            try{
                // Each property not marked JsonIgnore becomes a ko observable. A
                // KoObservableAttribute supplies its own declaration; otherwise the observable
                // starts at 0.
                var propInfos = type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(m => !m.IsSpecialName).OrderBy(p => p.Name).ToArray();
                foreach (PropertyInfo pInfo in propInfos)
                {
                    Attribute result = Attribute.GetCustomAttribute(pInfo, typeof(JsonIgnoreAttribute));
                    if (result == null)
                    {
                        var obsAttr = Attribute.GetCustomAttribute(pInfo, typeof(KoObservableAttribute));
                        if (obsAttr is KoObservableAttribute koAttr)
                        {
                            script += koAttr.GetString(pInfo.Name, name);
                        }
                        else
                        {
                            script += pInfo.Name + ":ko.observable(0),\n";
                        }
                    }
                }

                // ok, lets listen to the events in the object and call the javascript function if the object name exists
                if (target is INotifyPropertyChanged npc)
                {
                    // CleanUp removes this handler again.
                    npc.PropertyChanged += ViewModel_PropertyChanged;
                }

                if (isMobile)
                {
                    // SetPropFilter on the page is the only way the filter gets filled; until it
                    // is called, no property changes are pushed.
                    script = script + "SetPropFilter:function(names){" +
                        "invokeCSharp({" +
                            "__key:\"_SetPropFilter\", " +
                            "__target:\"" + name + "\", " +
                            "__filters:names" +
                        "})" +
                    "},\n";
                }
                else
                {
                    script = script + "SetPropFilter:function(names){" +
                            "csBridge.invoke(JSON.stringify({" +
                                "__key:\"_SetPropFilter\", " +
                                "__target:\"" + name + "\", " +
                                "__filters:names" +
                            "}))" +
                        "},\n";
                }
            }
            catch(Exception ex){
                var x = ex.ToFullExceptionString(Int32.MaxValue);
            }
            finally{
                // Closes the object literal even after an exception, so the appended script stays
                // balanced.
                script += "};";
            }
            // Starts this target's filter empty.
            _propFilter.Add(name, new List<string>());

            if (!_propSetterAdded) {
                if (isMobile)
                {
                    // setProperty(name, target, value) routes to the set_ branch of Invoke.
                    script += "window.setProperty=function(name, target, value){invokeCSharp({__key:\"set_\" + name, __target:target, __value:value})},\n";
                }
                else
                {
                    script += "window.setProperty=function(name, target, value){csBridge.invoke(JSON.stringify({__key:\"set_\" + name, __target:target, __value:value}))};";
                }
                _propSetterAdded = true;
            }
            // Calls an optional page callback such as vmReady once the object exists.
            script += "window." + name + "Ready && window." + name + "Ready();\n";
            script += "}";

            Script += script;
        }
	
        public string GetTheme()
        {
            // Uses GraphTheme, falling back to ColorTheme and then to "Dark".
            return options.Get("Options", "GraphTheme", options.Get("Options", "ColorTheme", "Dark"));
        }   
        public void SetTheme(string theme)
        {
            // Only "Dark" or "Light" is stored; any other value, including null, becomes "Dark".
            if(!(theme == "Dark" || theme == "Light"))
            {
                theme = "Dark";
            }
            options.Set("Options", "GraphTheme", theme);
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ViewModel_PropertyChangedAsync(sender, e);
        }

        private void ViewModel_PropertyChangedAsync(object sender, PropertyChangedEventArgs e)
        {
            // Senders that were never injected are ignored.
            if (_targetsToName.ContainsKey(sender))
            {
                string name = _targetsToName[sender];
                string sName = e?.PropertyName;
                if (sender is ILegacyCompliant legacy)
                {
                    string sParam = legacy.Header;
                }
                // Only properties in the target's current filter reach the page.
                if (!string.IsNullOrEmpty(sName) && _propFilter[name].Contains(sName))
                {
                    var current = CultureInfo.CurrentCulture;
                    // Switches to en-US so a value like 1.5 is written as "1.5", not "1,5". The
                    // original culture is restored afterwards.
                    CultureInfo.CurrentCulture = _usCult;
                    CultureInfo.CurrentUICulture = _usCult;

                    PropertyInfo pInfo = sender.GetType().GetProperty(sName);
                    if (null != pInfo)
                    {
                        object propertyValue = pInfo.GetValue(sender);
                        string paramValue = ConvertValue(propertyValue, pInfo);
                        // For example, name "vm" and Speed = 12.5 give "vm.Speed(12.5);", which
                        // calls the observable with the new value.
                        string script = name + "." + sName + "(" + paramValue + ");";

                        QueueScript(script);
                    }

                    CultureInfo.CurrentCulture = current;
                    CultureInfo.CurrentUICulture = current;
                }
            }
        }

        /// <summary>
        /// float arrays are written through InvalidValueToNullConverter. The invalid value comes
        /// from JsonFloatConversionAttribute, or GalneRo.InvalidVal if it is absent.
        /// </summary>
        private static string ConvertValue(object propertyValue, PropertyInfo source = null)
        {
            string value;
            switch (propertyValue)
            {
                // Float arrays become JSON arrays; the converter writes the configured invalid
                // value as null.
                case float[] arr:
                    if (source != null)
                    {
                        var converter = source.GetCustomAttribute<JsonFloatConversionAttribute>();
                        value = JsonConvert.SerializeObject(propertyValue, new InvalidValueToNullConverter(converter != null ? converter.InvalidValue : GalneRo.InvalidVal));
                    }
                    else
                    {
                        value = JArray.FromObject(propertyValue).ToString(Formatting.None);
                    }
                    break;
                case string sValue:
                    // Produces a single-quoted JavaScript literal with HTML-sensitive characters
                    // escaped. Apostrophes are first replaced by backticks, so it's becomes
                    // 'it`s'.
                    value = JsonConvert.ToString(sValue.Replace("'", "`"), '\'', StringEscapeHandling.EscapeHtml);
                    break;
                case null:
                    value = "undefined";
                    break;
                case System.Enum enumValue:
                    // Enums are sent as their numeric value.
                    value = string.Format("{0}", (long)(dynamic)enumValue);
                    break;
                case bool bValue:
                    value = bValue ? "true" : "false";
                    break;
                default:
                    value = propertyValue?.ToString() ?? "undefined";
                    break;
            }
            return value;
        }
        /// <summary>
        /// Returns true if there are scripts queued, or if the script queue is currently iterating
        /// </summary>
        public bool EvaluatingScripts => _scriptQueue.Count > 0 || _scriptsInProgress > 0;
        private void QueueScript(string script)
        {
            // Scripts containing "FileList" skip batching and are evaluated straight away.
            if (script.Contains("FileList"))    // these require prompts, must be processed immediately
            {
                EvaluateScript(script).SafeFireAndForget();
            }
            else
            {
                _scriptQueue.Enqueue(script);
                // A send starts when this script is the only one queued, or when the last start
                // was over a second ago. Otherwise the script waits to be drained by a send that
                // is already pending.
                if (_scriptQueue.Count == 1 || (DateTime.Now - _lastQueueSendTime).TotalSeconds > 1)
                {
                    _lastQueueSendTime = DateTime.Now;
                    SendScriptQueueDelayed().SafeFireAndForget();
                }
            }
        }
        /// <summary>
        /// After a 150 ms delay, drains everything queued so far into one string and evaluates it
        /// in a single call.
        /// </summary>
        private async Task SendScriptQueueDelayed()
        {
            string batchedScript = string.Empty;
            //batch a few of the scripts together before sending them
            await Task.Delay(TimeSpan.FromMilliseconds(150));
            // Marks the queue as busy for EvaluatingScripts while the drained batch is evaluated.
            _scriptsInProgress = 1;
            while (_scriptQueue?.Count > 0)
            {
                if (_scriptQueue.TryDequeue(out string drainScript))
                {
                    batchedScript += drainScript;
                    _scriptsInProgress = _scriptsInProgress+1;
                }
            }
            if (!string.IsNullOrEmpty(batchedScript))
            {
                await EvaluateScript(batchedScript);
            }
            _scriptsInProgress = 0;
        }
        protected void CleanUp()
        {
            // Iterates a copy so the dictionary can be cleared afterwards.
            foreach (object target in _targets.Values.ToList())
            {
                if (target is INotifyPropertyChanged npc)
                {
                    // Unsubscribes so the targets no longer push changes into this bridge.
                    npc.PropertyChanged -= ViewModel_PropertyChanged;
                }
            }
            _targets.Clear();
        }
        
        private bool _isDisposed;
        public virtual bool IsDisposed
        {
            get { return _isDisposed; }
            set { _isDisposed = value; }
        }
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // clean up
                    CleanUp();
                    // Queued scripts are dropped, not evaluated.
                    while (_scriptQueue?.Count > 0)
                    {
                        _scriptQueue.TryDequeue(out string drainScript);    //no reason to evaluate these, the javascript is going away
                    }
                    _scriptQueue = null;
                    _usCult = null;
                }
 
                _isDisposed = true;
            }
        }
 
        /// <summary>
        /// The finalizer passes false, so managed state is left alone and only the flag is set.
        /// </summary>
        ~JavascriptBridgeBase()
        {
            Dispose(false);
        }
 
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
