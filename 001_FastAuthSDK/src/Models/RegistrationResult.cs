/*
 * Result of a registration: the licenses obtained plus an optional AggregateException; the
 * single-argument constructor leaves the exception null.
 */
using System;
using System.Collections.Generic;

namespace FastAuthSDK.Models
{
    public class RegistrationResult
    {
        public IList<License> Licenses { get; }
        public AggregateException AggregateException { get; }

        public RegistrationResult(IList<License> licenses, AggregateException aggregateException)
        {
            Licenses = licenses;
            AggregateException = aggregateException;
        }

        public RegistrationResult(IList<License> licenses) : this(licenses, null)
        {
        }
    }
}
