using System.IO;

using RemotableObjects.WcfService.Interface;

namespace RemotableObjects.WcfService.Implementation
{
    /// <summary>
    /// Keeps the parameters the server made the service with. Every operation is answered by the program that hosts
    /// the service, through the service's events.
    /// </summary>
    public abstract class WcfServiceBase : IBaseWcfService
    {
        public object[] Parameters { get; private set; }

        public void SetupParameters(object[] parms)
        {
            Parameters = parms;
        }

        /// <summary>
        /// The host's handlers return their stream positioned at its end; it goes out from its start.
        /// </summary>
        protected static Stream FromStart(Stream stream)
        {
            stream.Position = 0;
            return stream;
        }
    }
}
