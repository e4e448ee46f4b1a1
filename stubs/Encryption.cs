// Stand-in for the message library's encryption: AES over the JSON of a message, with a key that both
// ends of the stand-in share. Both sides are here, the library's and the log server's.
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProtobufMessage.Interfaces;

namespace ProtobufMessage.Models
{
    public class Encryption
    {
        private static readonly byte[] Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("log message key"));

        public EncryptedMessage EncryptLogMessage(LogMessage message) => Encrypt(message);

        public EncryptedMessage EncryptServerMessage(ServerResponseMessage message) => Encrypt(message);

        public LogMessage DecryptLogMessage(EncryptedMessage message)
        {
            // The entries are read as LogEntry, since the message holds them by their interface.
            var json = JObject.Parse(Decrypt(message));
            var entries = json["LogEntries"].ToObject<List<LogEntry>>();
            json.Remove("LogEntries");
            var logMessage = json.ToObject<LogMessage>();
            logMessage.LogEntries = new List<ILogEntry>(entries);
            return logMessage;
        }

        public IServerResponseMessage DecryptServerMessage(EncryptedMessage message) =>
            JsonConvert.DeserializeObject<ServerResponseMessage>(Decrypt(message));

        private static EncryptedMessage Encrypt(object message)
        {
            var plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            using (var aes = Aes.Create())
            using (var encryptor = aes.CreateEncryptor(Key, aes.IV))
            {
                return new EncryptedMessage { Iv = aes.IV, Data = encryptor.TransformFinalBlock(plain, 0, plain.Length) };
            }
        }

        private static string Decrypt(EncryptedMessage message)
        {
            using (var aes = Aes.Create())
            using (var decryptor = aes.CreateDecryptor(Key, message.Iv))
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(message.Data, 0, message.Data.Length));
            }
        }
    }
}
