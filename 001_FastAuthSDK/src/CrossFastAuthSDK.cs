/*
 * Exposes one lazily created IFastAuthSDK instance through static members, building it on the
 * first read of Current or IsSupported. Current throws NotImplementedException when that instance
 * is null, while IsSupported reports the same case as false.
 */
using System;

using FastAuthSDK.HTTPClients;

namespace FastAuthSDK
{
    /// <summary>
    /// main entry point for FastAuthSDK
    /// </summary>
    public class CrossFastAuthSDK
    {
        /// <summary>
        /// PublicationOnly lets several threads run the factory at once but keeps the first result
        /// published; an exception from the factory is not cached, so a later access retries
        /// creation.
        /// </summary>
        static Lazy<IFastAuthSDK> implementation = new Lazy<IFastAuthSDK>(() => CreateFastAuthSDK(), System.Threading.LazyThreadSafetyMode.PublicationOnly);


        /// <summary>
        /// check if the sdk supports the functionality / system
        /// </summary>
        public static bool IsSupported
        {
            get
            {
                if (implementation.Value == null)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// initialize performance 
        /// </summary>
        public static void InitializeForPerformance()
        {
            // Does not touch the lazy instance, so it can run before or without any read of
            // Current.
            IxranixClient.Initialize();
        }

        /// <summary>
        /// the instance to the main sdk functionality
        /// </summary>
        public static IFastAuthSDK Current
        {
            get
            {
                var ret = implementation.Value;
                if (ret == null)
                {
                    throw NotImplementedInReferenceAssembly();
                }
                return ret;
            }
        }

        static IFastAuthSDK CreateFastAuthSDK()
        {
            return new FastAuthSDKImplementation();
        }


        internal static Exception NotImplementedInReferenceAssembly()
        {
            return new NotImplementedException("This functionality is not implemented in the portable version of this assembly.  You should reference the package from your main application project in order to reference the platform-specific implementation.");
        }
    }
}
