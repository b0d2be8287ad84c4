using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace ProcessCommunication
{
    /// <summary>
    /// A two-way channel to another process over two one-way buffers: the input buffer brings the
    /// peer's messages, the output buffer takes ours, and the peer opens the same two names the
    /// other way round. Each buffer is a file of that name in one folder both processes find
    /// (the PROCESS_COMMUNICATION_DIR variable, else "ProcessCommunication" in the temp folder).
    /// A writer appends one JSON line per message; the reader takes every line and empties the
    /// file; both hold an exclusive lock while they do. Nothing is written before StartRunning,
    /// and replies and incoming messages reach their callbacks only inside Tick.
    /// </summary>
    public class ProcessCommunicationManager
    {
        public const string DirectoryVariable = "PROCESS_COMMUNICATION_DIR";

        public class Settings
        {
            public string inputMappedFileName;
            public string outputMappedFileName;
            public bool reopenTargetProcessIfClosed;
            public string targetProcessName;
            public string targetProcessPath;
            public bool dontCreateWindowsUtilityProcess;
            public bool showWindowUtilityWindow;
        }

        public enum MessageProcessResult
        {
            Sucessful = 0,
            Success = Sucessful,
            OK = Sucessful,
            Failed = 1
        }

        // Seeded from the clock so that replies left in a buffer by an earlier run match nothing.
        private static long _lastSequenceId = DateTime.UtcNow.Ticks;
        private static readonly TimeSpan TargetProcessCheckInterval = TimeSpan.FromSeconds(1);

        private readonly Queue<MessageToClient> _outgoing = new Queue<MessageToClient>();
        private readonly List<MessageToClient> _awaitingReply = new List<MessageToClient>();
        private readonly Queue<MessageToClient> _incoming = new Queue<MessageToClient>();
        private readonly Stopwatch _sinceTargetProcessCheck = new Stopwatch();
        private string _name;
        private Settings _settings;
        private Func<ProcessCommunicationManager, MessageToClient, MessageProcessResult> _onInput;
        private ILogger _logger = new NullLogger();
        private bool _logMessages;
        private string _inputPath;
        private string _outputPath;
        private bool _isInitialized;
        private bool _isRunning;
        private Process _targetProcess;

        public static string directory
        {
            get
            {
                var fromEnvironment = Environment.GetEnvironmentVariable(DirectoryVariable);
                return string.IsNullOrEmpty(fromEnvironment)
                    ? Path.Combine(Path.GetTempPath(), "ProcessCommunication")
                    : fromEnvironment;
            }
        }

        /// <summary>
        /// restartData holds the messages a stopped manager had not got answered; they are sent
        /// again once this one runs, and their replies still reach the original callbacks.
        /// </summary>
        public void Initialize(string name, Settings settings,
            Func<ProcessCommunicationManager, MessageToClient, MessageProcessResult> onInput = null,
            ILogger logger = null, bool logMessages = false, Queue<MessageToClient> restartData = null)
        {
            _name = name;
            _settings = settings;
            _onInput = onInput;
            _logger = logger ?? new NullLogger();
            _logMessages = logMessages;

            var folder = directory;
            Directory.CreateDirectory(folder);
            _inputPath = Path.Combine(folder, settings.inputMappedFileName);
            _outputPath = Path.Combine(folder, settings.outputMappedFileName);

            if (restartData != null)
            {
                foreach (var message in restartData)
                {
                    _outgoing.Enqueue(message);
                }
            }

            _isInitialized = true;
        }

        public void StartRunning()
        {
            if (!_isInitialized)
            {
                return;
            }

            _isRunning = true;
            _sinceTargetProcessCheck.Restart();
        }

        public void ClearInputOutputMappedFiles()
        {
            if (!_isInitialized)
            {
                return;
            }

            Clear(_inputPath);
            Clear(_outputPath);
        }

        public void Deinitialize()
        {
            _isRunning = false;
            _isInitialized = false;
        }

        /// <summary>
        /// Empties this manager and returns its requests that are still unsent and, with
        /// includeUnanswered, those sent but not answered yet, oldest first.
        /// </summary>
        public Queue<MessageToClient> StopAndGetRestartData(bool includeUnanswered)
        {
            var restartData = new Queue<MessageToClient>();

            if (includeUnanswered)
            {
                foreach (var message in _awaitingReply)
                {
                    restartData.Enqueue(message);
                }
            }

            foreach (var message in _outgoing)
            {
                if (!message.isReply)
                {
                    restartData.Enqueue(message);
                }
            }

            _awaitingReply.Clear();
            _outgoing.Clear();
            _incoming.Clear();
            _isRunning = false;
            _isInitialized = false;
            return restartData;
        }

        /// <summary>
        /// Queues a request; Tick writes it. The peer's reply data is read as TResponse and handed
        /// to onResponse inside a later Tick.
        /// </summary>
        public void SendMessage<TRequest, TResponse>(int messageId, TRequest data, Action<TResponse> onResponse = null)
        {
            var message = new MessageToClient
            {
                messageId = messageId,
                sequenceId = Interlocked.Increment(ref _lastSequenceId),
                data = JsonConvert.SerializeObject(data)
            };

            if (onResponse != null)
            {
                message.onReply = reply => onResponse(string.IsNullOrEmpty(reply)
                    ? default
                    : JsonConvert.DeserializeObject<TResponse>(reply));
            }

            _outgoing.Enqueue(message);
        }

        /// <summary>
        /// Writes what is queued, reads what the peer wrote, and hands each message to its
        /// callback. A message whose callback throws is gone; the ones after it wait for the next
        /// Tick.
        /// </summary>
        public void Tick()
        {
            if (!_isRunning)
            {
                return;
            }

            if (_settings.reopenTargetProcessIfClosed)
            {
                ReopenTargetProcessIfClosed();
            }

            Flush();
            Receive();

            while (_isRunning && _incoming.Count > 0)
            {
                var message = _incoming.Dequeue();

                if (message.isReply)
                {
                    HandleReply(message);
                }
                else
                {
                    HandleInput(message);
                }
            }

            if (_isRunning)
            {
                Flush();
            }
        }

        private void HandleReply(MessageToClient reply)
        {
            var index = _awaitingReply.FindIndex(request => request.sequenceId == reply.sequenceId);

            // Replies to requests sent twice, or left over from an earlier run.
            if (index < 0)
            {
                return;
            }

            var request = _awaitingReply[index];
            _awaitingReply.RemoveAt(index);

            if (reply.result == MessageProcessResult.Failed)
            {
                _logger.LogWarning($"{_name}: message {reply.messageId} failed on the other side");
                return;
            }

            request.onReply?.Invoke(reply.data);
        }

        private void HandleInput(MessageToClient message)
        {
            var result = MessageProcessResult.Failed;

            if (_onInput != null)
            {
                result = _onInput(this, message);
            }
            else
            {
                _logger.LogWarning($"{_name}: no handler for message {message.messageId}");
            }

            _outgoing.Enqueue(new MessageToClient
            {
                messageId = message.messageId,
                sequenceId = message.sequenceId,
                isReply = true,
                result = result,
                data = message.data
            });
        }

        private void Flush()
        {
            if (_outgoing.Count == 0)
            {
                return;
            }

            var text = new StringBuilder();
            foreach (var message in _outgoing)
            {
                var line = JsonConvert.SerializeObject(message);
                text.Append(line).Append('\n');

                if (_logMessages)
                {
                    _logger.Log($"{_name} sends: {line}");
                }
            }

            using (var file = OpenLocked(_outputPath))
            {
                file.Seek(0, SeekOrigin.End);
                file.Write(Encoding.UTF8.GetBytes(text.ToString()));
            }

            while (_outgoing.Count > 0)
            {
                var message = _outgoing.Dequeue();

                if (!message.isReply)
                {
                    _awaitingReply.Add(message);
                }
            }
        }

        private void Receive()
        {
            string text;

            using (var file = OpenLocked(_inputPath))
            {
                if (file.Length == 0)
                {
                    return;
                }

                using (var reader = new StreamReader(file, Encoding.UTF8, false, 4096, true))
                {
                    text = reader.ReadToEnd();
                }

                file.SetLength(0);
            }

            foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                if (_logMessages)
                {
                    _logger.Log($"{_name} receives: {line}");
                }

                _incoming.Enqueue(JsonConvert.DeserializeObject<MessageToClient>(line));
            }
        }

        /// <summary>
        /// When the target process is gone, starts it again and writes every unanswered request
        /// once more, in place of whatever the old process left unread.
        /// </summary>
        private void ReopenTargetProcessIfClosed()
        {
            if (_sinceTargetProcessCheck.Elapsed < TargetProcessCheckInterval)
            {
                return;
            }

            _sinceTargetProcessCheck.Restart();

            if (_settings.dontCreateWindowsUtilityProcess || IsTargetProcessAlive())
            {
                return;
            }

            _logger.LogWarning($"{_name}: {_settings.targetProcessName} is not running, starting it again");

            Clear(_outputPath);
            var unsent = _outgoing.ToArray();
            _outgoing.Clear();
            foreach (var message in _awaitingReply)
            {
                _outgoing.Enqueue(message);
            }

            foreach (var message in unsent)
            {
                _outgoing.Enqueue(message);
            }

            _awaitingReply.Clear();

            _targetProcess = new Process();
            _targetProcess.StartInfo.FileName = _settings.targetProcessPath;
            _targetProcess.StartInfo.UseShellExecute = _settings.showWindowUtilityWindow;
            _targetProcess.StartInfo.CreateNoWindow = !_settings.showWindowUtilityWindow;
            _targetProcess.Start();
        }

        private bool IsTargetProcessAlive()
        {
            if (_targetProcess != null && !_targetProcess.HasExited)
            {
                return true;
            }

            var processes = Process.GetProcessesByName(_settings.targetProcessName);
            foreach (var process in processes)
            {
                process.Dispose();
            }

            return processes.Length > 0;
        }

        private static void Clear(string path)
        {
            using (var file = OpenLocked(path))
            {
                file.SetLength(0);
            }
        }

        /// <summary>
        /// The other process holds the lock only while it reads or writes, so a refused open is
        /// tried again for about a second.
        /// </summary>
        private static FileStream OpenLocked(string path)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (attempt < 1000)
                {
                    Thread.Sleep(1);
                }
            }
        }
    }
}
