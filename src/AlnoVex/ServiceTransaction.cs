/*
 * Holds an ongoing task, the first message packed as a protobuf Any, and an RPC transaction
 * object.
 */
using System.Threading.Tasks;
using Google.Protobuf.WellKnownTypes;
using PlasticFs.AlnoVex.Shared;

namespace PlasticFs.AlnoVex
{
    internal class ServiceTransaction
    {
        public Task OngoingTask { get; set; }
        public Any FirstMessage { get; set; }
        public IRPCTransaction Tx { get; set; }
    }
}
