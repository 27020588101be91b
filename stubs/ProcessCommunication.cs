// Stand-in for the maker's shared library ProcessCommunication, which is not in this repository: the
// channel between the game and its companion process.
using System;
using SharedOutcoreLibraries.Log;

namespace ProcessCommunication
{
    public class MessageToClient
    {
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

        public bool isRunning { get; private set; }

        public void Initialize(string channelName, Settings settings, Func<ProcessCommunicationManager, MessageToClient, MessageProcessResult> onMessage, ILogger logger, bool logMessages, Action onConnected)
        {
            _channelName = channelName;
            _settings = settings;
            _onMessage = onMessage;
            _logger = logger;
        }

        public void StartRunning() => isRunning = true;

        public void Deinitialize() => isRunning = false;

        public void Tick()
        {
        }

        public void SendMessage<TData, TResult>(int messageId, TData data, Action<TResult> onReply)
        {
        }

        public void AddCallbackToTheSendingQueue(MessageToClient message)
        {
        }
    }
}
