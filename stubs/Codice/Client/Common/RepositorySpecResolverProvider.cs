// Stand-in for the client library's repository resolution: a repository spec to the repository's
// id on the server, kept until Invalidate.
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.LocalServer;

namespace Codice.Client.Common
{
    public static class RepositorySpecResolverProvider
    {
        public static RepositorySpecResolver Get()
        {
            return mResolver;
        }

        public static void Invalidate()
        {
            mResolver = new RepositorySpecResolver();
        }

        static volatile RepositorySpecResolver mResolver = new RepositorySpecResolver();
    }

    public class RepositorySpecResolver
    {
        public RepositoryInfo GetRepInfo(RepositorySpec repSpec)
        {
            lock (mResolved)
            {
                RepositoryInfo result;
                if (mResolved.TryGetValue(repSpec, out result))
                    return result;

                result = new RepositoryInfo()
                {
                    Id = ServerFolder.GetRepository(repSpec.Name).Id,
                    Name = repSpec.Name,
                    Server = repSpec.Server,
                };
                mResolved[repSpec] = result;
                return result;
            }
        }

        readonly Dictionary<RepositorySpec, RepositoryInfo> mResolved =
            new Dictionary<RepositorySpec, RepositoryInfo>();
    }
}
