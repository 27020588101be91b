// Stand-in for the maker's shared library ProcessCommunication, which is not in this repository: the
// channel between the game and its companion process. Here it is TCP on this machine, one JSON object a
// line: {"kind":"request"|"reply","id":N,"messageId":M,"data":"<JSON text>"}; a reply carries its
// request's kind "reply" and id. The game connects to the companion and keeps retrying while none listens.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using SharedOutcoreLibraries.Log;

namespace ProcessCommunication
{
    public class MessageToClient
    {
        public string kind = "request";
        public int id;
        public int messageId;
        public string data;
    }

    public class ConsoleLogger : ILogger
    {
        public void Log(string message) => Console.Out.WriteLine(message);

        public void LogError(string message) => Console.Error.WriteLine(message);
    }

    public class ProcessCommunicationManager
    {
        [Serializable]
        public class Settings
        {
            public string host = "127.0.0.1";
            public int port;
        }

        public enum MessageProcessResult
        {
            Default,
            KeepMessage,
        }

        string _channelName;
        Settings _settings;
        Func<ProcessCommunicationManager, MessageToClient, MessageProcessResult> _onMessage;
        ILogger _logger;
        bool _logMessages;
        Action _onConnected;

        readonly ConcurrentQueue<MessageToClient> _received = new ConcurrentQueue<MessageToClient>();
        readonly Queue<MessageToClient> _toSend = new Queue<MessageToClient>();
        readonly Queue<MessageToClient> _sendOnNextTick = new Queue<MessageToClient>();
        readonly Dictionary<int, Action<string>> _awaitingReply = new Dictionary<int, Action<string>>();
        readonly object _connectionLock = new object();
        TcpClient _client;
        StreamWriter _writer;
        Thread _thread;
        volatile bool _running;
        volatile bool _justConnected;
        int _nextId;

        public void Initialize(string channelName, Settings settings, Func<ProcessCommunicationManager, MessageToClient, MessageProcessResult> onMessage, ILogger logger, bool logMessages, Action onConnected)
        {
            _channelName = channelName;
            _settings = settings;
            _onMessage = onMessage;
            _logger = logger;
            _logMessages = logMessages;
            _onConnected = onConnected;
        }

        /// <summary>
        /// Connects off the main thread, again whenever the connection drops, and reads what comes.
        /// </summary>
        public void StartRunning()
        {
            _running = true;
            _thread = new Thread(Connect) { IsBackground = true, Name = _channelName };
            _thread.Start();
        }

        public void Deinitialize()
        {
            _running = false;
            lock (_connectionLock)
            {
                _client?.Close();
                _client = null;
                _writer = null;
            }
        }

        void Connect()
        {
            while (_running)
            {
                try
                {
                    var client = new TcpClient();
                    client.Connect(_settings.host, _settings.port);
                    var stream = client.GetStream();
                    lock (_connectionLock)
                    {
                        _client = client;
                        _writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
                    }
                    _justConnected = true;
                    var reader = new StreamReader(stream);
                    string line;
                    while (_running && (line = reader.ReadLine()) != null)
                    {
                        if (_logMessages)
                        {
                            _logger.Log(_channelName + " < " + line);
                        }
                        _received.Enqueue(JsonConvert.DeserializeObject<MessageToClient>(line));
                    }
                }
                catch (Exception)
                {
                }
                lock (_connectionLock)
                {
                    _client?.Close();
                    _client = null;
                    _writer = null;
                }
                if (_running)
                {
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// On the main thread: hands each request to the callback and answers it, unless kept; hands
        /// replies to their senders; sends what is queued.
        /// </summary>
        public void Tick()
        {
            if (_justConnected)
            {
                _justConnected = false;
                _onConnected?.Invoke();
            }
            while (_sendOnNextTick.Count > 0)
            {
                _toSend.Enqueue(Reply(_sendOnNextTick.Dequeue()));
            }
            while (_received.TryDequeue(out var message))
            {
                if (message.kind == "reply")
                {
                    if (_awaitingReply.TryGetValue(message.id, out var onReply))
                    {
                        _awaitingReply.Remove(message.id);
                        onReply(message.data);
                    }
                }
                else if (_onMessage(this, message) != MessageProcessResult.KeepMessage)
                {
                    _toSend.Enqueue(Reply(message));
                }
            }
            Flush();
        }

        static MessageToClient Reply(MessageToClient request)
        {
            return new MessageToClient { kind = "reply", id = request.id, messageId = request.messageId, data = request.data };
        }

        void Flush()
        {
            lock (_connectionLock)
            {
                while (_writer != null && _toSend.Count > 0)
                {
                    var line = JsonConvert.SerializeObject(_toSend.Peek());
                    try
                    {
                        _writer.WriteLine(line);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(_channelName + ": " + e.Message);
                        return;
                    }
                    if (_logMessages)
                    {
                        _logger.Log(_channelName + " > " + line);
                    }
                    _toSend.Dequeue();
                }
            }
        }

        /// <summary>
        /// Sends a request; onReply gets the reply's data on the main thread.
        /// </summary>
        public void SendMessage<TData, TResult>(int messageId, TData data, Action<TResult> onReply)
        {
            var message = new MessageToClient { id = ++_nextId, messageId = messageId, data = JsonConvert.SerializeObject(data) };
            if (onReply != null)
            {
                _awaitingReply[message.id] = replyData => onReply(JsonConvert.DeserializeObject<TResult>(replyData));
            }
            _toSend.Enqueue(message);
            Flush();
        }

        /// <summary>
        /// Answers a kept request, with the data it holds then, on a later Tick.
        /// </summary>
        public void AddCallbackToTheSendingQueue(MessageToClient message)
        {
            _sendOnNextTick.Enqueue(message);
        }
    }
}
