// Stand-in for the AustinHarris.JsonRpc library, which no registry here serves: JSON-RPC 2.0 over
// Newtonsoft.Json, with the members that the plug-in's ApiAdapter and JsonApi call.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AustinHarris.JsonRpc {
    /// <summary>Marks a service method that requests may call by its name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JsonRpcMethodAttribute : Attribute {
    }

    /// <summary>Constructing a service binds its marked methods by name, in place of an older
    /// instance's.</summary>
    public abstract class JsonRpcService {
        internal static readonly Dictionary<string, Tuple<object, MethodInfo>> Methods =
            new Dictionary<string, Tuple<object, MethodInfo>>();

        protected JsonRpcService()
        {
            lock (Methods)
                foreach (MethodInfo method in GetType().GetMethods())
                    if (method.IsDefined(typeof(JsonRpcMethodAttribute), true))
                        Methods[method.Name] = Tuple.Create((object)this, method);
        }
    }

    /// <summary>One request: JsonRpc in, Result out, then the callback gets this state.</summary>
    public class JsonRpcStateAsync : IAsyncResult {
        private readonly AsyncCallback _callback;
        private readonly ManualResetEvent _done = new ManualResetEvent(false);

        public JsonRpcStateAsync(AsyncCallback callback, object asyncState)
        {
            _callback = callback;
            AsyncState = asyncState;
        }

        public string JsonRpc { get; set; }
        public string Result { get; set; }
        public object AsyncState { get; private set; }
        public WaitHandle AsyncWaitHandle { get { return _done; } }
        public bool CompletedSynchronously { get { return IsCompleted; } }
        public bool IsCompleted { get; private set; }

        internal void Complete(string result)
        {
            Result = result;
            IsCompleted = true;
            _done.Set();
            if (_callback != null)
                _callback(this);
        }
    }

    public static class JsonRpcProcessor {
        /// <summary>Answers the request before it returns.</summary>
        public static void Process(JsonRpcStateAsync state, object context = null)
        {
            // Unlike the library, which handles the request on a task and completes the state
            // later, this stub completes it and runs the callback on the calling thread.
            state.Complete(Process(state.JsonRpc));
        }

        private static string Process(string json)
        {
            JObject request;
            try {
                request = JObject.Parse(json);
            } catch (JsonException) {
                return Error(null, -32700, "Parse error");
            }

            JToken id = request["id"];
            string name = request.Value<string>("method");
            Tuple<object, MethodInfo> target = null;
            lock (JsonRpcService.Methods)
                if (name == null || !JsonRpcService.Methods.TryGetValue(name, out target))
                    return Error(id, -32601, "Method not found");

            object[] args;
            try {
                args = Bind(target.Item2.GetParameters(), request["params"]);
            } catch (Exception) {
                return Error(id, -32602, "Invalid params");
            }

            object result;
            try {
                result = target.Item2.Invoke(target.Item1, args);
            } catch (TargetInvocationException e) {
                return Error(id, -32603, e.InnerException.Message);
            }
            return Response(id, "result", result == null ? JValue.CreateNull() : JToken.FromObject(result));
        }

        /// <summary>Binds positional (array) or named (object) params to the method's parameters.</summary>
        private static object[] Bind(ParameterInfo[] parameters, JToken given)
        {
            var positional = given as JArray;
            var named = given as JObject;
            int count = positional != null ? positional.Count : named != null ? named.Count : 0;
            if (count != parameters.Length || (given != null && given.Type != JTokenType.Null && positional == null && named == null))
                throw new ArgumentException("params");

            var args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; ++i) {
                JToken value = positional != null ? positional[i] : named[parameters[i].Name];
                args[i] = value.ToObject(parameters[i].ParameterType);
            }
            return args;
        }

        private static string Error(JToken id, int code, string message)
        {
            return Response(id, "error", new JObject { { "code", code }, { "message", message } });
        }

        private static string Response(JToken id, string kind, JToken value)
        {
            return new JObject { { "jsonrpc", "2.0" }, { kind, value }, { "id", id ?? JValue.CreateNull() } }
                .ToString(Formatting.None);
        }
    }
}
