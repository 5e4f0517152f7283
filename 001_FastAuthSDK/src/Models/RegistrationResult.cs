using System;
using System.Collections.Generic;

namespace FastAuthSDK.Models
{
    public class RegistrationResult
    {
        public IList<License> Licenses { get; }
        public AggregateException AggregateException { get; }

        public RegistrationResult(IList<License> licenses, AggregateException agregateException)
        {
            Licenses = licenses;
            AggregateException = agregateException;
        }

        public RegistrationResult(IList<License> licenses) : this(licenses, null)
        {
        }
    }
}
