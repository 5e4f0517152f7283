/*
 * Mutable container of Notification results with a Count and Next and Previous URIs; Results
 * starts as an empty list, not null.
 */
using System;
using System.Collections.Generic;
using FastAuthSDK.Models;

namespace FastAuthSDK.HTTPClients
{
    public class GetNotificationsResponse
    {
        public long Count { get; set; }
        public Uri Next { get; set; }
        public Uri Previous { get; set; }
        public IList<Notification> Results { get; set; } = new List<Notification>();
    }
}
