using System.IO.Compression;
using System.Net;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Xunit;

namespace BRIRENEX.UsbProxy.Tests;

/// <summary>
/// The installer (WPF, not run here) unpacks the service from its manifest resource
/// "&lt;assembly name&gt;.BRIRENEX.UsbProxy.zip"; its build must embed the Windows publish of the service.
/// </summary>
public class InstallerTests
{
    [Fact]
    public void InstallerEmbedsTheWindowsServiceZip()
    {
        var dll = Path.Combine(Lab.Root, "002_BRIRENEXUsbProxyInstaller", "bin", "Debug", "net10.0-windows", "BRIRENEX.UsbProxy.Installer.dll");
        using var pe = new PEReader(File.OpenRead(dll));
        var metadata = pe.GetMetadataReader();
        var name = metadata.GetString(metadata.GetAssemblyDefinition().Name) + ".BRIRENEX.UsbProxy.zip";
        var resource = metadata.ManifestResources.Select(metadata.GetManifestResource).Single(r => metadata.GetString(r.Name) == name);

        // Embedded resources lie in the CLI resources section at their offset, each behind a 4-byte length.
        var section = pe.GetSectionData(pe.PEHeaders.CorHeader!.ResourcesDirectory.RelativeVirtualAddress);
        var reader = section.GetReader((int)resource.Offset, section.Length - (int)resource.Offset);
        using var zip = new ZipArchive(new MemoryStream(reader.ReadBytes(reader.ReadInt32())));
        var entries = zip.Entries.Select(e => e.FullName).ToList();

        Assert.Contains("BRIRENEX.UsbProxy.exe", entries);
        Assert.DoesNotContain(entries, e => e.EndsWith("WindowsHost.dll"));
        // Install makes folders only from folder entries, so each file's folder entry comes before it.
        foreach (var file in entries.Where(e => e.Contains('/') && !e.EndsWith('/')))
            Assert.InRange(entries.IndexOf(file[..(file.LastIndexOf('/') + 1)]), 0, entries.IndexOf(file) - 1);
    }

    [Fact]
    public async Task ManagementServerGetsUmlautCredentialsUnchanged()
    {
        // A management server on this namespace's loopback that refuses the login it records.
        using var server = new HttpListener();
        server.Prefixes.Add("http://127.0.0.1:18506/");
        server.Start();
        var authorization = server.GetContextAsync().ContinueWith(t =>
        {
            var header = t.Result.Request.Headers["Authorization"];
            t.Result.Response.StatusCode = 401;
            t.Result.Response.Close();
            return header;
        });

        var error = await new BRIRENEX.UsbProxy.Installer.BrirenexApi("http://127.0.0.1:18506").getAuthTokenAsync("Jürgen", "Schlüssel");

        Assert.Equal("Unauthorized", error);
        var credentials = (await authorization)!.Split(' ');
        Assert.Equal(("Basic", "Jürgen:Schlüssel"), (credentials[0], System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(credentials[1]))));
    }
}
