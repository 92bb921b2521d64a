/*
 * Routes a service transaction to a handler chosen by the protobuf type of its first message.
 * AddHandler keys each handler by the full descriptor name of a new T. Dispatch reads that name
 * from the first message's Any type URL and calls the matching handler.
 */
using PlasticFs.AlnoVex.Logging;
using PlasticFs.AlnoVex.Shared;
using System;
using System.Collections.Generic;

namespace PlasticFs.AlnoVex
{
    class HandlerRouter
    {
        public delegate void HandlerDelegate(ServiceTransaction serviceTx);

        Dictionary<string, HandlerDelegate> m_Handlers = new Dictionary<string, HandlerDelegate>();

        public void AddHandler<T>(HandlerDelegate handler) where T : Google.Protobuf.IMessage, new()
        {
            // Dictionary.Add throws ArgumentException if two handlers are registered for the same
            // message type.
            m_Handlers.Add(new T().Descriptor.FullName, handler);
        }

        public void Dispatch(ServiceTransaction tx)
        {
            // GetTypeName keeps the part after the last '/', e.g. "type.googleapis.com/pkg.Msg"
            // gives "pkg.Msg".
            string typeName = Google.Protobuf.WellKnownTypes.Any.GetTypeName(tx.FirstMessage.TypeUrl);

            HandlerDelegate handler;
            if (!m_Handlers.TryGetValue(typeName, out handler))
            {
                throw new Exception("Could not create transaction for message type: " + typeName);
            }

            handler(tx);
        }
    }
}
