using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using Jint;
using Jint.Native;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrireTo.SDK.Tests.Utilities
{
    public class JavascriptBridgeTests
    {
        // A minimal Knockout stand-in: observables with subscribe and extend (unknown extenders
        // are skipped, as Knockout does), and the desktop csBridge that hands calls to .NET.
        private const string Page = @"
            var window = this;
            var ko = { extenders: {}, observable: function (v) {
                var subs = [];
                var o = function (n) {
                    if (arguments.length === 0) return v;
                    if (n !== v) { v = n; subs.forEach(function (f) { f(n); }); }
                };
                o.subscribe = function (f) { subs.push(f); };
                o.extend = function (req) {
                    var t = o;
                    for (var k in req) { if (typeof ko.extenders[k] === 'function') t = ko.extenders[k](t, req[k]) || t; }
                    return t;
                };
                return o;
            } };
            var csBridge = { invoke: function (json, ok) { var d = dotnet(json); if (ok) ok(d); } };";

        public class Meter : INotifyPropertyChanged
        {
            private float _speed;
            private string _label;
            [KoObservableWithUnits(units = "dB", precision = 2)]
            public float Speed { get => _speed; set => Set(ref _speed, value); }
            public string Label { get => _label; set => Set(ref _label, value); }
            public bool Enabled { get; set; }
            [JsonFloatConversion(InvalidValue = -1)]
            public float[] Bands { get; set; } = { 1.5f, -1 };
            public int Add(int a, int b) => a + b;
            public Task<string> Greet(string name) => Task.Run(() => "hi " + name);
            public void Fail() => throw new InvalidOperationException("boom");
            public event PropertyChangedEventHandler PropertyChanged;

            private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
            {
                if (!Equals(field, value))
                {
                    field = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
                }
            }
        }

        private class JintBridge : JavascriptBridgeBase
        {
            private readonly Engine _engine = new Engine();

            public JintBridge(IPersistenceManager options = null) : base(options)
            {
                _engine.SetValue("dotnet", new Func<string, string>(json =>
                    JsonConvert.SerializeObject(Invoke(JObject.Parse(json)).GetAwaiter().GetResult())));
                _engine.Execute(Page);
            }

            protected override Task EvaluateScript(string script)
            {
                lock (_engine)
                {
                    _engine.Execute(script);
                }
                return Task.CompletedTask;
            }

            public JsValue Run(string js)
            {
                lock (_engine)
                {
                    return _engine.Evaluate(js);
                }
            }

            public void Load() => EvaluateScript(GetScriptWithChecking());

            public void WaitForPage() => Assert.True(SpinWait.SpinUntil(() => !EvaluatingScripts, 5000));
        }

        private static JintBridge Inject(Meter meter)
        {
            var bridge = new JintBridge();
            bridge.InjectObjectIntoJavascript("vm", meter);
            bridge.Load();
            return bridge;
        }

        [Fact]
        public void PageCallsRunDotNetMethodsAndGetTheirResults()
        {
            using var bridge = Inject(new Meter());

            bridge.Run("vm.Add(2, 3).then(function (r) { window.sum = r; });" +
                       "vm.Greet('Ann').then(function (r) { window.greeting = r; });" +
                       "vm.Fail().then(function (r) { window.failure = r.Result + ':' + r.Message; });");

            Assert.Equal(5, bridge.Run("sum").AsNumber());
            Assert.Equal("hi Ann", bridge.Run("greeting").AsString());
            Assert.StartsWith("Failure:", bridge.Run("failure").AsString());
            Assert.Contains("boom", bridge.Run("failure").AsString());
        }

        [Fact]
        public void FilteredPropertiesGoToThePageAndPageChangesComeBack()
        {
            var meter = new Meter { Speed = 12.5f, Label = "it's" };
            using var bridge = Inject(meter);
            Assert.Equal(0, bridge.Run("vm.Speed()").AsNumber());

            // Nothing is pushed before the page names what it shows.
            meter.Label = "before";
            Thread.Sleep(300);
            Assert.Equal(0, bridge.Run("vm.Label()").AsNumber());

            bridge.Run("vm.SetPropFilter(['Speed', 'Bands'])");
            bridge.WaitForPage();
            Assert.Equal(12.5, bridge.Run("vm.Speed()").AsNumber());
            Assert.Equal("[1.5,null]", bridge.Run("JSON.stringify(vm.Bands())").AsString());

            meter.Speed = 20;
            meter.Label = "not shown";
            bridge.WaitForPage();
            Assert.Equal(20, bridge.Run("vm.Speed()").AsNumber());
            Assert.Equal(0, bridge.Run("vm.Label()").AsNumber());

            // A [KoObservable] property written on the page is set in .NET; setProperty reads
            // integers as booleans by sign.
            bridge.Run("vm.Speed(31.5); window.setProperty('Enabled', 'vm', '2');");
            Assert.Equal(31.5f, meter.Speed);
            Assert.True(meter.Enabled);
            bridge.WaitForPage();
        }

        [Fact]
        public void ThemeFallsBackAndOnlyKnownThemesAreStored()
        {
            using (var tmp = new TempFolder())
            {
                var options = tmp.NewOptions();
                var bridge = new JintBridge(options);
                Assert.Equal("Dark", bridge.GetTheme());
                options.Set("Options", "ColorTheme", "Light");
                Assert.Equal("Light", bridge.GetTheme());
                bridge.SetTheme("Blue");
                Assert.Equal("Dark", bridge.GetTheme());
            }
        }
    }
}
