// Stand-in for PD-Luna's floating-license server, which is not had here: it serves
// IPayloadTransformService over WCF (BasicHttpBinding) on the address the caller chooses,
// a loopback one in tests, and refuses every request: it never answers with a signed reply.
using System;
using System.ServiceModel;

namespace LicenseServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class RefusingLicenseServer : IPayloadTransformService, IDisposable
    {
        private readonly ServiceHost host;

        public RefusingLicenseServer(string address)
        {
            host = new ServiceHost(this, new Uri(address));
            host.AddServiceEndpoint(typeof(IPayloadTransformService), new BasicHttpBinding(), "");
            host.Open();
        }

        public byte[] Transform(byte[] payload)
        {
            return new byte[0];
        }

        public void Dispose()
        {
            host.Close();
        }
    }
}
