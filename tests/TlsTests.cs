/*
 * Starts a separate StrgClientMan with a certificate from data/server.pfx on two free ports. The
 * client wraps its stream in TLS, then logs in and checks the login request reaches the host with
 * its user name.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using CommonLib;
using CommonLib.Units;
using DllStrgClientMan;
using Xunit;

public class TlsTests
{
    [Fact]
    public void ControlConnectionWorksOverTls()
    {
        X509Certificate2 certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "server.pfx"), "test");
        StrgClientMan server = new StrgClientMan();
        int nControlPort = Wire.FreePort();
        server.Start(nControlPort, Wire.FreePort(), certificate);
        try
        {
            using (Wire wire = new Wire(nControlPort))
            {
                // The callback returns true for every certificate, so the test certificate passes
                // validation whatever its chain.
                SslStream ssl = new SslStream(wire.Stream, false, (sender, cert, chain, errors) => true);
                ssl.AuthenticateAsClient("localhost");
                // Replacing Wire.Stream sends all later Send and Read calls through TLS.
                wire.Stream = ssl;

                wire.Send(VNP_CMD.MEDIA_INFO, 1, "<MEDIA_INFO/>");
                // The MEDIA_INFO reply carries the session ID that the login request is then
                // matched by.
                uint nSessID = wire.Read().SessionID;
                wire.Send(VNP_CMD.LOGIN, 2, "<LOGIN id=\"tls\" password=\"pw\"/>");
                RequestObj req = Wire.NextRequest(nSessID);
                Assert.Equal(REQ_TYPE.CAMERA_LOG_IN, req.m_nCommand);
                Assert.Equal("tls", ((User)req.m_lstData[0]).m_strName);
            }
        }
        finally
        {
            // Stopped in finally so the server's ports are released even when an assertion fails.
            server.Stop();
        }
    }
}
