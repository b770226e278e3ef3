// Stand-in for the Chilkat socket component, which no registry here serves and whose .NET build
// does not load under Mono. It has only the members Fias.cs calls. The component's licence check
// stays in force: UnlockComponent always refuses, and a locked component fails every call as the
// real one does (no connection, nothing sent or received, no certificate).
namespace Chilkat
{
    public class Cert
    {
        public string Sha1Thumbprint { get; }
    }

    public class Socket
    {
        public string SessionLog { get; } = "";
        public string Version { get; } = "stub";
        public string StringCharset { get; set; }
        public int MaxReadIdleMs { get; set; }
        public int MaxSendIdleMs { get; set; }
        public bool IsConnected { get { return false; } }

        public bool UnlockComponent(string unlockCode) { return false; }
        public bool Connect(string hostname, int port, bool ssl, int maxWaitMs) { return false; }
        public Cert GetSslServerCert() { return null; }
        public bool PollDataAvailable() { return false; }
        public string ReceiveString() { return null; }
        public bool SendBytes(byte[] data) { return false; }
        public void Close(int maxWaitMs) { }
    }
}
