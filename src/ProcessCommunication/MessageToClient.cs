using System;
using Newtonsoft.Json;

namespace ProcessCommunication
{
    /// <summary>
    /// One message on the channel, written as one JSON line. A reply carries the sequence id of
    /// the request it answers; data is the payload as JSON text.
    /// </summary>
    public class MessageToClient
    {
        public int messageId;
        public long sequenceId;
        public bool isReply;
        public ProcessCommunicationManager.MessageProcessResult result;
        public string data;

        // Runs with the reply's data; kept in memory only, so it survives a restart through the
        // restart data but never crosses to the other process.
        [JsonIgnore] internal Action<string> onReply;
    }
}
