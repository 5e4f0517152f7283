/*
 * Mutable record for one notification: ID, challenge string, timestamp and expiration, priority,
 * and a push-success flag.
 */
using System;

namespace FastAuthSDK.Models
{
    public class Notification
    {
        public long Id { get; set; }
        public string Challenge { get; set; }
        public DateTime Timestamp { get; set; }

        public DateTime Expiration { get; set; }

        public long Priority { get; set; }
        public bool PushSuccess { get; set; }
    }
}
