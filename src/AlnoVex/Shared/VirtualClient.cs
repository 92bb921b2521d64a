/*
 * Builds a TransactionClient from TransactionClientSettings.Defaults with HandshakeName changed to
 * "UNITY_VIRTUAL"; the property is read once for each constructor call.
 */
using System.Net.Sockets;
using static PlasticFs.AlnoVex.Shared.ITransactionExtensions;

namespace PlasticFs.AlnoVex.Shared
{
    public class VirtualClient : TransactionClient
    {
        static TransactionClientSettings DefaultSettings
        {
            get
            {
                var defaultSettings = TransactionClientSettings.Defaults;

                defaultSettings.HandshakeName = "UNITY_VIRTUAL";

                return defaultSettings;
            }
        }
        public VirtualClient() : base(DefaultSettings)
        {
        }
    }
}
