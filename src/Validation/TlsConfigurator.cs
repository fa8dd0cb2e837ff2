/*
 * Lazily creates one shared instance whose constructor adds TLS 1.2 to the process-wide protocols
 * that ServicePointManager allows for outgoing connections. Calling GetInstance is what applies
 * the setting.
 */
using System;
using System.ServiceModel;


namespace Validation
{
    internal sealed class TlsConfigurator
    {
	private const System.Security.Authentication.SslProtocols DefaultSslProtocols = System.Security.Authentication.SslProtocols.Tls12;
	private const System.Net.SecurityProtocolType DefaultSecurityProtocol = System.Net.SecurityProtocolType.Tls12;

        private static TlsConfigurator instance = null;

	 private TlsConfigurator()
        {
            try
            {
                // The OR keeps protocols that are already enabled, and any exception is ignored,
                // leaving the setting as it was.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            }
            catch (Exception)
            {

            }
        }

	 static readonly object syncRoot = new object();
        public static TlsConfigurator GetInstance()
        {
            if (instance == null)
            {
                lock (syncRoot)
                {
                    // The check is repeated inside the lock so that only the first of several
                    // racing callers runs the constructor.
                    if (instance == null)
                    {
                        instance = new TlsConfigurator();
                    }
                }
            }
            return instance;
        }

    }
}
