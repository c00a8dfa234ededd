/*
 * Tests the driver-update logic: INF parsing against a Windows build number, matching of local
 * INFs and Windows Update offers to devices, catalog signature checks, and the catalog search
 * page, product list and search terms. Each test builds its inputs in memory or in a TestEnv
 * folder and asserts on the returned models. Only the signature test touches machine state: it
 * adds a root certificate to the current user's store and removes it in a finally block.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using RalnoVex.Core.Models;
using RalnoVex.Core.Services;

namespace RalnoVex.Core.Tests;

public class UpdateTests
{
    /// <summary>
    /// A full hardware ID; several tests also use its shorter prefix without SUBSYS and REV to
    /// produce a match that is not exact.
    /// </summary>
    private const string Nic = "PCI\\VEN_8086&DEV_15F3&SUBSYS_00008086&REV_03";

    /// <summary>
    /// Four quotes delimit the raw string because the INF itself holds three quotes in a row. The
    /// text covers a trailing ';' comment next to a quoted ';' that must survive, a line continued
    /// with a backslash, doubled quotes in a literal model name, an architecture-specific
    /// CatalogFile key, two build-gated x64 sections plus an x86 one, and a localized Strings
    /// section.
    /// </summary>
    private const string MultiOs = """"
        [Version]
        Signature   = "$WINDOWS NT$"
        Provider    = %Intel%          ; vendor
        ClassGuid   = {4d36e972-e325-11ce-bfc1-08002be10318}
        DriverVer   = 03/14/2024, 2.1.4.3
        CatalogFile.NTamd64 = e2f64.cat

        [Manufacturer]
        %Intel% = Intel, NTamd64.10.0...19041, NTamd64.10.0...22000, NTx86

        [Intel.NTamd64.10.0...19041]
        %Win10Nic% = Install, PCI\VEN_8086&DEV_15F3&SUBSYS_00008086, \
                     PCI\VEN_8086&DEV_15F3

        [Intel.NTamd64.10.0...22000]
        "Literal ""Name""" = Install, PCI\VEN_8086&DEV_15F3&SUBSYS_00008086

        [Intel.NTx86]
        %Win10Nic% = Install, PCI\VEN_8086&DEV_9999

        [Strings]
        Intel = "Intel; Corporation"
        Win10Nic = "Intel(R) Ethernet Controller I226-V"

        [Strings.0407]
        Intel = "Intel GmbH"
        """";

    [Fact]
    public void Inf_takes_the_best_x64_decoration_for_the_build_and_resolves_strings()
    {
        // Build 19045 reaches the 19041 decoration but not 22000, so only the first x64 section is
        // read; its continued line contributes two IDs.
        var win10 = InfParser.Parse("c:\\x\\e2f.inf", MultiOs, 19045)!;
        Assert.True(win10.SupportsX64);
        // The provider comes from the neutral Strings section rather than Strings.0407, and the
        // semicolon inside the quotes is kept.
        Assert.Equal("Intel; Corporation", win10.Provider);
        Assert.Equal("e2f64.cat", win10.CatalogFile);
        Assert.Equal((new DateTime(2024, 3, 14), new Version(2, 1, 4, 3)), (win10.Version.Date!.Value, win10.Version.Version!));
        // The lowercase key still finds the entry, so model keys compare case-insensitively;
        // %Win10Nic% is resolved through Strings.
        Assert.Equal("Intel(R) Ethernet Controller I226-V", win10.Models["pci\\ven_8086&dev_15f3"]);
        Assert.Equal(2, win10.Models.Count);

        // Build 22631 reaches both x64 decorations, yet only the 22000 section is used, so the
        // shorter prefix from the 19041 section is absent.
        var win11 = InfParser.Parse("c:\\x\\e2f.inf", MultiOs, 22631)!;
        Assert.Equal(["PCI\\VEN_8086&DEV_15F3&SUBSYS_00008086"], win11.Models.Keys);
        Assert.Equal("Literal \"Name\"", win11.Models.Values.Single());

        Assert.Empty(InfParser.Parse("c:\\x\\e2f.inf", MultiOs, 17763)!.Models);   // no section for this build

        // The highest OS version wins over the order the decorations are listed in.
        var byOs = InfParser.Parse("o.inf", "[Version]\nProvider=A\n[Manufacturer]\nA=M,NTamd64.6.1,NTamd64.10.0\n[M.NTamd64.6.1]\nOld=I,PCI\\VEN_1&DEV_1\n[M.NTamd64.10.0]\nNew=I,PCI\\VEN_1&DEV_2\n", 22631)!;
        Assert.Equal(["PCI\\VEN_1&DEV_2"], byOs.Models.Keys);
    }

    [Fact]
    public void Inf_without_x64_models_or_version_section()
    {
        // The only model section has no decoration, so the INF is treated as lacking x64 support
        // and no models are read.
        var x86 = InfParser.Parse("a.inf", "[Version]\nProvider=A\n[Manufacturer]\nA=Models\n[Models]\nDev=Install,USB\\VID_1&PID_2\n", 22631)!;
        Assert.False(x86.SupportsX64);
        Assert.Empty(x86.Models);
        // Without a [Version] section Parse returns null, and TryParse returns null for a file
        // that does not exist.
        Assert.Null(InfParser.Parse("b.inf", "[Strings]\nA=1\n", 22631));
        Assert.Null(InfParser.TryParse("/no/such/file.inf", 22631));
        Assert.Null(InfParser.DecorationBuild("NTamd64.10.0.3"));   // server product type
    }

    /// <summary>
    /// Builds a parsed INF directly, with case-insensitive model keys, a fixed provider and class
    /// GUID, and x64 support set.
    /// </summary>
    private static InfInfo Inf(string path, string version, DateTime date, params string[] ids) => new()
    {
        Path = path, Provider = "Intel", ClassGuid = "{4d36e972-e325-11ce-bfc1-08002be10318}",
        Version = new DriverVersion(date, new Version(version)), SupportsX64 = true,
        Models = ids.ToDictionary(i => i, i => "Model " + i, StringComparer.OrdinalIgnoreCase),
    };

    [Fact]
    public void MatchLocal_offers_only_signed_newer_same_class_packages()
    {
        var device = TestEnv.Device("PCI\\1", Nic, "oem1.inf", "1.0.0.0", new DateTime(2022, 1, 1));
        device.CompatibleIds = ["PCI\\VEN_8086&DEV_15F3", "PCI\\CC_0200"];
        var infs = new List<InfInfo>
        {
            Inf("/r/hw.inf", "2.0.0.0", new DateTime(2024, 1, 1), Nic),
            Inf("/r/generic.inf", "3.0.0.0", new DateTime(2024, 1, 1), "PCI\\CC_0200"),
            Inf("/r/older.inf", "0.9.0.0", new DateTime(2021, 1, 1), Nic),
            Inf("/r/unsigned.inf", "4.0.0.0", new DateTime(2024, 1, 1), Nic),
            Inf("/r/display.inf", "5.0.0.0", new DateTime(2024, 1, 1), Nic),
        };
        // The fifth INF is the newest and matches the hardware ID, but with a different class GUID
        // it must be excluded.
        infs[4].ClassGuid = "{4d36e968-e325-11ce-bfc1-08002be10318}";

        // The signature delegate treats any path containing "unsigned" as unsigned, so
        // unsigned.inf is dropped despite version 4.0.
        var found = UpdateEngine.MatchLocal(infs, [device], UpdateSourceKind.LocalRepository, null,
            i => new SignatureCheck(!i.Path.Contains("unsigned"), "Intel", "test")).ToList();

        // Results keep input order: hw.inf matches the exact hardware ID and generic.inf the
        // compatible ID PCI\CC_0200. older.inf (0.9, 2021) is older than the installed 1.0 from
        // 2022 and is skipped.
        Assert.Equal(["/r/hw.inf", "/r/generic.inf"], found.Select(c => c.InfPath));
        var hw = found[0];
        // An exact hardware-ID match with a valid signature is Certified and strong, and the
        // signer from the delegate becomes SignatureInfo.
        Assert.Equal((UpdateConfidence.Certified, true, "2.0.0.0", "Intel"), (hw.Confidence, hw.IsStrong, hw.AvailableVersion, hw.SignatureInfo));
        Assert.Contains("chk.hwid", hw.Checks);
        // A match through a compatible ID only is weaker: CompatibleLocal and not strong.
        Assert.Equal((UpdateConfidence.CompatibleLocal, false), (found[1].Confidence, found[1].IsStrong));
    }

    [Fact]
    public void MatchLocal_for_a_missing_driver_and_the_store_skips_the_running_package()
    {
        // No INF or version and a failed-install problem code make this a device that is missing
        // its driver.
        var missing = TestEnv.Device("PCI\\2", Nic, problem: ProblemCodes.FailedInstall);
        var store = Inf("/store/e2f.inf", "1.0.0.0", new DateTime(2020, 1, 1), Nic);
        store.PublishedName = "oem7.inf";
        // This device already runs oem7.inf, the name the store INF is published as, so offering
        // that INF would only reinstall its own driver.
        var running = TestEnv.Device("PCI\\3", Nic, "oem7.inf", "0.5.0.0", new DateTime(2019, 1, 1));
        var pkgs = new List<DriverPackage> { TestEnv.Package("oem7.inf", "e2f.inf", "1.0.0.0", new DateTime(2020, 1, 1)) };
        pkgs[0].Signer = "Microsoft Windows Hardware Compatibility Publisher";

        // Only the missing device gets a candidate: the running one is skipped by published name
        // even though 1.0 is newer than its 0.5.
        var c = Assert.Single(UpdateEngine.MatchLocal([store], [missing, running], UpdateSourceKind.DriverStore, pkgs));
        Assert.Equal(("PCI\\2", true), (c.DeviceInstanceId, c.ForMissingDriver));
        Assert.Contains("chk.missing", c.Checks);
        // For store candidates the signer is taken from the matching package in pkgs, and no
        // signature delegate is needed.
        Assert.Equal(pkgs[0].Signer, c.SignatureInfo);
    }

    [Fact]
    public void MatchWindowsUpdate_by_hardware_or_compatible_id_and_never_older()
    {
        var device = TestEnv.Device("PCI\\1", Nic, "oem1.inf", "1.0.0.0", new DateTime(2022, 1, 1));
        device.CompatibleIds = ["PCI\\VEN_8086&DEV_15F3"];
        // u1 matches the hardware ID despite lower case, and u2 matches the compatible ID. u3
        // (0.1, 2020) is older than the installed driver, and u4 matches no ID of the device.
        var updates = new List<WuDriverUpdate>
        {
            new() { UpdateId = "u1", HardwareId = Nic.ToLowerInvariant(), Version = "2.0.0.0", VerDate = new DateTime(2024, 1, 1), Provider = "Intel" },
            new() { UpdateId = "u2", HardwareId = "PCI\\VEN_8086&DEV_15F3", Version = "1.5", VerDate = new DateTime(2023, 1, 1), Manufacturer = "Intel" },
            new() { UpdateId = "u3", HardwareId = Nic, Version = "0.1", VerDate = new DateTime(2020, 1, 1) },
            new() { UpdateId = "u4", HardwareId = "USB\\VID_1&PID_1", Version = "9.0", VerDate = new DateTime(2025, 1, 1) },
        };

        var found = UpdateEngine.MatchWindowsUpdate(updates, [device]).ToList();

        Assert.Equal(["u1", "u2"], found.Select(c => c.WindowsUpdateId));
        Assert.All(found, c => Assert.Equal(UpdateConfidence.Verified, c.Confidence));
        // Checks[1] holds the kind of ID match; the check at index 0 is not asserted here.
        Assert.Equal((true, "chk.hwid"), (found[0].MatchedByHardwareId, found[0].Checks[1]));
        // u2 has only a Manufacturer, and it is reported as the Provider.
        Assert.Equal((false, "chk.compatid", "Intel"), (found[1].MatchedByHardwareId, found[1].Checks[1], found[1].Provider));
    }

    [Fact]
    public void Catalog_signature_needs_a_trusted_code_signing_chain()
    {
        using var env = new TestEnv();
        var inf = new InfInfo { Path = Path.Combine(env.Dir("pkg"), "e2f.inf"), CatalogFile = "e2f64.cat" };
        File.WriteAllText(inf.Path, MultiOs);
        var now = DateTimeOffset.UtcNow;
        using var rootKey = RSA.Create(2048);
        var rootReq = new CertificateRequest("CN=RalnoVex Test Root", rootKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The CA basic constraint lets the self-signed certificate issue the leaf; adding it to
        // the current user's root store makes chain building accept it.
        rootReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var root = rootReq.CreateSelfSigned(now.AddDays(-1), now.AddDays(1));
        // Loading from RawData yields a certificate without the private key, so only the public
        // part goes into the store.
        using var trusted = X509CertificateLoader.LoadCertificate(root.RawData);
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(trusted);
        try
        {
            SignatureCheck SignAndVerify(string purpose)
            {
                using var key = RSA.Create(2048);
                var req = new CertificateRequest("CN=Intel", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid(purpose)], false));
                // The leaf is valid for an hour on each side of now, inside the root's validity,
                // with an arbitrary fixed serial number.
                using var issued = req.Create(root, now.AddHours(-1), now.AddHours(1), [1, 2, 3]);
                using var signer = issued.CopyWithPrivateKey(key);
                // The signed content is the SHA-256 hash of the INF bytes, and the leaf carries
                // only the EKU given by purpose.
                var cms = new SignedCms(new ContentInfo(SHA256.HashData(File.ReadAllBytes(inf.Path))));
                // silent: true keeps ComputeSignature from prompting for access to the key.
                cms.ComputeSignature(new CmsSigner(signer), silent: true);
                // The catalog goes beside the INF under the CatalogFile name, overwriting the
                // previous call's file.
                File.WriteAllBytes(Path.Combine(env.Root, "pkg", inf.CatalogFile), cms.Encode());
                return SignatureService.VerifyCatalogForInf(inf);
            }
            Assert.Equal(new SignatureCheck(true, "Intel", "catalog"), SignAndVerify("1.3.6.1.5.5.7.3.3"));      // code signing
            // Same chain but a server-authentication EKU: the signer name is still reported, but
            // the result is invalid with the reason "untrusted".
            Assert.Equal(new SignatureCheck(false, "Intel", "untrusted"), SignAndVerify("1.3.6.1.5.5.7.3.1"));   // server authentication
        }
        finally { store.Remove(trusted); }
    }

    [Fact]
    public void Catalog_search_page_rows()
    {
        // The row id begins with the update GUID, and the cell ids carry column suffixes C1 to C6.
        // The title has runs of whitespace and an HTML entity, and the size cell holds display
        // text plus a hidden exact byte count.
        var html = """
            <table id="ctl00_catalogBody_updateMatches">
            <tr id="headerRow"><td>Title</td></tr>
            <tr id="3f2a0c1e-0d2b-4b8a-9c11-aa55aa55aa55_R1">
              <td id="3f2a0c1e-0d2b-4b8a-9c11-aa55aa55aa55_C1_R1"><a onclick='goToDetails("3f2a0c1e-0d2b-4b8a-9c11-aa55aa55aa55");'>
                 Intel Corporation - Net -   2.1.4.3 &amp; more</a></td>
              <td id="3f2a0c1e-0d2b-4b8a-9c11-aa55aa55aa55_C2_R1">Windows 10, version 1903 and later, Servicing Drivers</td>
              <td id="3f2a0c1e-0d2b-4b8a-9c11-aa55aa55aa55_C3_R1">Drivers (Networking)</td>
              <td id="3f2a0c1e-0d2b-4b8a-9c11-aa55aa55aa55_C4_R1">3/14/2024</td>
              <td id="3f2a0c1e-0d2b-4b8a-9c11-aa55aa55aa55_C5_R1">2.1.4.3</td>
              <td id="3f2a0c1e-0d2b-4b8a-9c11-aa55aa55aa55_C6_R1"><span id="3f2a0c1e-0d2b-4b8a-9c11-aa55aa55aa55_size">1.2 MB</span>
                 <span style="display: none;" id="3f2a0c1e-0d2b-4b8a-9c11-aa55aa55aa55_originalSize">1258291</span></td>
            </tr>
            </table>
            """;
        var e = Assert.Single(CatalogParser.ParseSearchPage(html));
        // The whitespace in the title is collapsed and &amp; decoded, SizeBytes comes from the
        // hidden originalSize span rather than "1.2 MB", and the header row yields no entry.
        Assert.Equal(("3f2a0c1e-0d2b-4b8a-9c11-aa55aa55aa55", "Intel Corporation - Net - 2.1.4.3 & more", "Drivers (Networking)", "2.1.4.3", 1258291L),
            (e.UpdateId, e.Title, e.Classification, e.Version, e.SizeBytes));
        // 3/14/2024 is read as month/day/year.
        Assert.Equal(new DateTime(2024, 3, 14), e.LastUpdated);
        // A page without the results table yields no entries rather than an error.
        Assert.Empty(CatalogParser.ParseSearchPage("<html>We did not find any results</html>"));
    }

    /// <summary>
    /// The cases pair a product text with a build: "version 1903 and later" covers 19045 but not
    /// 17763, and "24H2 and later" covers 26100 but not 22631. A bare "Windows 11" excludes 19045,
    /// the server and "Windows 10 and later" texts cover their builds, and a Windows 7/8.1 list
    /// covers no current build.
    /// </summary>
    [Theory]
    [InlineData("Windows 10, version 1903 and later, Servicing Drivers", 19045, true)]
    [InlineData("Windows 10, version 1903 and later, Servicing Drivers", 17763, false)]
    [InlineData("Windows 11 Client, version 24H2 and later, Servicing Drivers", 22631, false)]
    [InlineData("Windows 11 Client, version 24H2 and later, Servicing Drivers", 26100, true)]
    [InlineData("Windows 10 and later drivers,Windows 10 S and Later Servicing Drivers", 10240, true)]
    [InlineData("Windows 11", 19045, false)]
    [InlineData("Windows Server 2019 and Later, Servicing Drivers", 17763, true)]
    [InlineData("Windows 7,Windows 8.1 drivers", 22631, false)]
    public void Catalog_product_applies_to_build(string products, int build, bool applies)
        => Assert.Equal(applies, CatalogParser.AppliesTo(products, build));

    [Fact]
    public void Catalog_search_terms_exact_id_then_vendor_device()
    {
        var d = TestEnv.Device("X", "ACPI\\PNP0A08");
        d.HardwareIds.Add(Nic);
        // The ACPI ID yields no term, and the PCI ID yields itself and then its vendor/device
        // prefix; a ROOT-enumerated device yields nothing.
        Assert.Equal([Nic, "PCI\\VEN_8086&DEV_15F3"], CatalogParser.SearchTerms(d));
        Assert.Empty(CatalogParser.SearchTerms(TestEnv.Device("Y", "ROOT\\LEGACY")));
    }
}
