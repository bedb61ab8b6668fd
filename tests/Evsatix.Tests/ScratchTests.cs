namespace Evsatix.Tests;
public class ScratchTests
{
    [Fact]
    public void Scratch()
    {
        var pipe = "evsatix.scratch." + Guid.NewGuid().ToString("N");
        var psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "EvsatixVpnDriver")) { RedirectStandardOutput = true, RedirectStandardInput = true };
        psi.ArgumentList.Add("--pipe"); psi.ArgumentList.Add(pipe);
        var p = System.Diagnostics.Process.Start(psi)!;
        p.StandardOutput.ReadLine();
        var comm = new Shared.Client.Logic.Components.VpnDriver.PipeVpnDriver(new Stratus.WindowsClient.WindowsUtils.Pipe.PipeClientFactory(pipe, 1));
        comm.Connect();
        using var key = System.Security.Cryptography.RSA.Create(2048);
        var request = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=client", key, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        var cfg = new Shared.Client.Logic.Components.Sites.Types.SiteConfig { ClientCertificateP12 = Convert.ToBase64String(certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pkcs12)),
          Sites = [new("s", "1.2.3.4", null, [new("g","h","tls",1)], [], false, [], [], new())] };
        comm.SynchronizeSiteConfig(cfg);
        comm.Close();
        Thread.Sleep(500);
        p.Kill();
        var output = p.StandardOutput.ReadToEnd();
        Assert.Fail(output);
    }
}
