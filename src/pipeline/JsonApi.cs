using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.ComponentModel;
using AustinHarris.JsonRpc;

#pragma warning disable 1591           // missing comments warning

namespace pipeline {

/// <summary>Обеспечивает связь по сети с плагином на карте</summary>
internal class JsonApi {
    private bool _started;
    private TcpListener _server;
    private Layer _layer;
    private ApiAdapter _adapter;

    public JsonApi() { }

    public void StartAsync(PluginEngine engine, int port)
    {
        // многопоточность обеспечивается схемой обработки запрос-ответ
        // только одним клиентом (почему бы и нет), в остальном - фоновую обработку
        var srv = new BackgroundWorker();

        // Listener, layer and adapter are all created on the worker thread; any failure there
        // releases the listener, leaves the service unstarted and returns quietly.
        srv.DoWork += (owner, args) => {
            // https://docs.microsoft.com/ru-ru/dotnet/framework/network-programming/tcp-listener
            try {
                _server = new TcpListener(IPAddress.Loopback, port);
                _server.Start();
                _layer = new Layer(engine);
                _adapter = new ApiAdapter(_layer.Data);
                _started = true;
            } catch {
                if (null != _server) _server.Stop();
                return;
            }

            // Runs when the JSON-RPC library completes a request and writes one response line per
            // request to the writer passed as async state.
            AsyncCallback rpc_handler = state => {
                // эта функция выполняется парралельно и специфицно, как и jsonrpc-lib в целом
                var result = state as JsonRpcStateAsync;
                StreamWriter writer = result.AsyncState as StreamWriter;
                lock (writer) {
                    writer.WriteLine(result.Result);
                    writer.Flush();
                }
            };

            Action<StreamWriter, string> rpc = (writer, line) => {
                var state = new JsonRpcStateAsync(rpc_handler, writer) { JsonRpc = line };
                JsonRpcProcessor.Process(state, writer);
            };

            // Clients are served one at a time, and the next connection is accepted only after the
            // current one reaches end of stream.
            while (_started) {

                // Transfer data/config
                try {
                    using (TcpClient client = _server.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream()) {

                        // https://docs.microsoft.com/ru-ru/dotnet/framework/network-programming/using-an-asynchronous-server-socket
                        var reader = new StreamReader(stream, Encoding.UTF8);
                        var writer = new StreamWriter(stream, new UTF8Encoding(false));

                        while (false == reader.EndOfStream) {
                            // ReadLine can return null at end of stream, so Trim would throw here;
                            // the catch below then stops the whole service.
                            string cmd = reader.ReadLine().Trim();
                            rpc(writer, cmd);
                        }
                    }
                }
                // A client that drops or resets its connection ends only its own session.
                catch (IOException) {
                    continue;
                }
                catch {
                    // Any other socket or processing error shuts the server down for good instead
                    // of waiting for a new client.
                    Stop();
                    return; // отмена обработки по ошибке
                }
            }
        };

        srv.RunWorkerAsync();
    }

    public void Stop()
    {
        if (null == _server) return;

        if (_started) {
            _started = false;
            _server.Stop();
        }

        if (_layer != null) {
            _layer.Dispose();
            _layer = null;
        }

        // Forces a collection after the layer is disposed, so COM objects tied to the map are
        // released promptly.
        GC.SuppressFinalize(this);
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }
}
}
